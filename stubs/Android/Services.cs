// Stand-in for the Android platform, not the platform: device services (location, geocoder, maps, places, push messages, network, web view).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Hosting;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        /// <summary>
        /// The provider is dropped in this stub, unlike Android, where the location keeps it.
        /// </summary>
        public Location(string provider)
        {
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class Address : Java.Lang.Object
    {
        public string Locality { get; set; }
    }

    public class Geocoder : Java.Lang.Object
    {
        internal static readonly (string Locality, double Lat, double Lng)[] Places =
        {
            ("Auckland", -36.8485, 174.7633),
            ("Riverhead", -36.7545, 174.5950),
            ("North Shore", -36.7900, 174.7500),
            ("Hamilton", -37.7870, 175.2793),
            ("Tauranga", -37.6878, 176.1651),
            ("Rotorua", -38.1368, 176.2497),
            ("Wellington", -41.2866, 174.7756),
            ("Christchurch", -43.5321, 172.6362),
            ("Queenstown", -45.0312, 168.6626),
        };

        public Geocoder(Context context)
        {
        }

        public Geocoder(Context context, Java.Util.Locale locale)
        {
        }

        /// <summary>
        /// This stub returns the nearest of its fixed places and does not check the range, unlike
        /// Android, which asks a geocoding service and throws for a latitude outside -90 to 90.
        /// </summary>
        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults)
        {
            return Places.OrderBy(p => Math.Pow(p.Lat - latitude, 2) + Math.Pow(p.Lng - longitude, 2))
                .Take(Math.Max(0, maxResults))
                .Select(p => new Address { Locality = p.Locality })
                .ToList();
        }

        public Task<IList<Address>> GetFromLocationAsync(double latitude, double longitude, int maxResults) => Task.Run(() => GetFromLocation(latitude, longitude, maxResults));
    }
}

namespace Android.Gms.Common
{
    public class ConnectionResult : Java.Lang.Object
    {
        public bool HasResolution => false;
        public int ErrorCode { get; internal set; }

        public void StartResolutionForResult(Android.App.Activity activity, int requestCode)
        {
        }
    }
}

namespace Android.Gms.Common.Apis
{
    public class Api : Java.Lang.Object
    {
        internal Api(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        internal readonly List<IConnectionCallbacks> Callbacks = new List<IConnectionCallbacks>();

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (IsConnected)
            {
                return;
            }

            Device.Current.Ui.Post(() =>
            {
                IsConnected = true;
                foreach (var callback in Callbacks.ToList())
                {
                    callback.OnConnected(null);
                }
            });
        }

        public void Disconnect() => IsConnected = false;
        public void UnregisterConnectionCallbacks(IConnectionCallbacks listener) => Callbacks.Remove(listener);

        // As on Android, a listener that is registered already is not registered again.
        public void RegisterConnectionCallbacks(IConnectionCallbacks listener)
        {
            if (!Callbacks.Contains(listener))
            {
                Callbacks.Add(listener);
            }
        }

        // The connection never fails here, so failure listeners are never called.
        public void RegisterConnectionFailedListener(IOnConnectionFailedListener listener)
        {
        }

        public void UnregisterConnectionFailedListener(IOnConnectionFailedListener listener)
        {
        }

        public interface IConnectionCallbacks
        {
            void OnConnected(Bundle connectionHint);
            void OnConnectionSuspended(int cause);
        }

        public interface IOnConnectionFailedListener
        {
            void OnConnectionFailed(Android.Gms.Common.ConnectionResult result);
        }

        public class Builder : Java.Lang.Object
        {
            readonly GoogleApiClient _client = new GoogleApiClient();

            public Builder(Context context)
            {
            }

            public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener)
            {
                AddConnectionCallbacks(connectedListener);
            }

            public Builder AddApi(Api api) => this;

            public Builder AddConnectionCallbacks(IConnectionCallbacks listener)
            {
                _client.Callbacks.Add(listener);
                return this;
            }

            public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener) => this;

            public GoogleApiClient Build() => _client;
        }
    }
}

namespace Android.Gms.Location
{
    public interface IFusedLocationProviderApi
    {
        Android.Locations.Location GetLastLocation(Android.Gms.Common.Apis.GoogleApiClient client);
    }

    public static class LocationServices
    {
        public static Android.Gms.Common.Apis.Api API { get; } = new Android.Gms.Common.Apis.Api("location");
        public static IFusedLocationProviderApi FusedLocationApi { get; } = new FusedLocation();

        sealed class FusedLocation : IFusedLocationProviderApi
        {
            // As on a device, a client that is not connected yet cannot give a location.
            public Android.Locations.Location GetLastLocation(Android.Gms.Common.Apis.GoogleApiClient client) =>
                client.IsConnected ? Device.Current.LastLocation() : throw new Java.Lang.Exception("GoogleApiClient is not connected yet.");
        }
    }
}

namespace Android.Gms.Location.Places
{
    public static class PlacesClass
    {
        public static Android.Gms.Common.Apis.Api GEO_DATA_API { get; } = new Android.Gms.Common.Apis.Api("places");
    }
}

namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Target = latLng, Zoom = zoom };
    }

    public class CameraUpdate : Java.Lang.Object
    {
        internal LatLng Target;
        internal float Zoom;
    }

    public class UiSettings : Java.Lang.Object
    {
        public bool MyLocationButtonEnabled { get; set; }
    }

    public class GoogleMap : Java.Lang.Object
    {
        internal readonly List<Marker> Markers = new List<Marker>();
        internal LatLng Camera;

        public bool MyLocationEnabled { get; set; }
        public UiSettings UiSettings { get; } = new UiSettings();

        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker("m" + Markers.Count, options);
            Markers.Add(marker);
            return marker;
        }

        public void Clear() => Markers.Clear();

        /// <summary>
        /// Only the target is kept in this stub and the zoom is dropped, while Google Maps applies
        /// both.
        /// </summary>
        public void MoveCamera(CameraUpdate update) => Camera = update.Target;

        internal void ClickMarker(Marker marker) => InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker));

        public class InfoWindowClickEventArgs : EventArgs
        {
            public InfoWindowClickEventArgs(Marker marker)
            {
                Marker = marker;
            }

            public Marker Marker { get; }
        }
    }

    public class SupportMapFragment : AndroidX.Fragment.App.Fragment
    {
        readonly GoogleMap _map = new GoogleMap();

        public void GetMapAsync(IOnMapReadyCallback callback) => Device.Current.Ui.Post(() => callback.OnMapReady(_map));

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new MapView(Context, _map) { Id = Id };
    }

    public class MapView : Android.Widget.FrameLayout
    {
        internal readonly GoogleMap Map;

        internal MapView(Context context, GoogleMap map) : base(context)
        {
            Map = map;
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object, Android.OS.IParcelable
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
        internal float Hue;
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor { Hue = hue };
    }

    public class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title;
        internal BitmapDescriptor Icon;

        public MarkerOptions SetPosition(LatLng latlng)
        {
            Position = latlng;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }
    }

    public class Marker : Java.Lang.Object
    {
        internal Marker(string id, MarkerOptions options)
        {
            Id = id;
            Title = options.Title;
            Position = options.Position;
            Icon = options.Icon;
        }

        internal BitmapDescriptor Icon;

        public string Id { get; }
        public string Title { get; set; }
        public LatLng Position { get; set; }
    }
}

namespace Google.Places
{
    public class AutocompletePrediction : Java.Lang.Object
    {
        readonly string _primary;
        readonly string _secondary;

        public AutocompletePrediction(string placeId, string primaryText, string secondaryText)
        {
            PlaceId = placeId;
            _primary = primaryText;
            _secondary = secondaryText;
        }

        public string PlaceId { get; }

        /// <summary>
        /// The match style is ignored in this stub, while the Places SDK applies it to the parts
        /// that match the query.
        /// </summary>
        public global::Android.Text.SpannableString GetPrimaryText(global::Android.Text.Style.CharacterStyle matchStyle) => new global::Android.Text.SpannableString(_primary);
        public global::Android.Text.SpannableString GetSecondaryText(global::Android.Text.Style.CharacterStyle matchStyle) => new global::Android.Text.SpannableString(_secondary);
    }

    public class Place : Java.Lang.Object
    {
        internal Place(string name, global::Android.Gms.Maps.Model.LatLng latLng)
        {
            Name = name;
            LatLng = latLng;
        }

        public string Name { get; }
        public global::Android.Gms.Maps.Model.LatLng LatLng { get; }
    }

    // The places service: the device's known places (those of its geocoder) whose name holds the query.
    public class PlacesClient : Java.Lang.Object
    {
        public PlacesClient(Context context)
        {
        }

        public Task<IList<AutocompletePrediction>> FindAutocompletePredictionsAsync(string query) => Task.Run(() =>
            (IList<AutocompletePrediction>)global::Android.Locations.Geocoder.Places
                .Where(p => p.Locality.Contains(query ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(p => new AutocompletePrediction(p.Locality, p.Locality, "New Zealand"))
                .ToList());

        public Task<Place> FetchPlaceAsync(string placeId) => Task.Run(() =>
            global::Android.Locations.Geocoder.Places.Where(p => p.Locality == placeId)
                .Select(p => new Place(p.Locality, new global::Android.Gms.Maps.Model.LatLng(p.Lat, p.Lng)))
                .FirstOrDefault());
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri _uri;
        readonly string _text;

        Uri(string text)
        {
            _text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out _uri);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Host => _uri?.Host;
        public override string ToString() => _text;
    }

    public enum TransportType
    {
        Cellular = 0,
        Wifi = 1,
    }

    public class Network : Java.Lang.Object
    {
    }

    public class NetworkRequest : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder AddTransportType(TransportType transportType) => this;
            public NetworkRequest Build() => new NetworkRequest();
        }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>
        /// This is never null in this stub, while on Android it is null when there is no default
        /// network.
        /// </summary>
        public Network ActiveNetwork => new Network();

        /// <summary>
        /// In this stub the request is ignored, OnAvailable comes once and OnLost never comes,
        /// while Android reports matching networks as they come and go.
        /// </summary>
        public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback) => Device.Current.Ui.Post(() => networkCallback.OnAvailable(new Network()));

        public class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnAvailable(Network network)
            {
            }

            public virtual void OnLost(Network network)
            {
            }
        }
    }
}

namespace Android.Webkit
{
    public interface IWebResourceRequest : IDisposable
    {
        Android.Net.Uri Url { get; }
        string Method { get; }
    }

    public class WebSettings : Java.Lang.Object
    {
        /// <summary>
        /// This has no effect in this stub, which runs no scripts, unlike Android's WebView.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebBackForwardList : Java.Lang.Object
    {
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public class WebView : Android.Widget.AbsoluteLayout
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        WebViewClient _client = new WebViewClient();
        int _generation;

        public WebView(Context context) : base(context)
        {
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string PageTitle { get; private set; }
        internal string PageText;
        internal List<(string Text, string Href)> Links = new List<(string, string)>();

        public void SetWebViewClient(WebViewClient client) => _client = client ?? new WebViewClient();

        /// <summary>
        /// This stub keeps only the current URL and returns an empty list, while Android saves the
        /// whole back-forward history.
        /// </summary>
        public WebBackForwardList SaveState(Bundle outState)
        {
            outState.PutString("webview.url", Url);
            return new WebBackForwardList();
        }

        public WebBackForwardList RestoreState(Bundle inState)
        {
            var url = inState?.GetString("webview.url");
            if (url != null)
            {
                LoadUrl(url);
            }

            return new WebBackForwardList();
        }

        public void LoadUrl(string url) => Navigate(url, false, 0);

        void Navigate(string url, bool askClient, int hops)
        {
            var generation = ++_generation;
            if (askClient && _client.ShouldOverrideUrlLoading(this, new Request(url)))
            {
                return;
            }

            Url = url;
            var ui = Device.Current.Ui;
            ui.OperationStarted();
            Task.Run(async () =>
            {
                string location = null, title = null, text = null;
                var links = new List<(string, string)>();
                try
                {
                    using (var response = await Http.GetAsync(url))
                    {
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                        {
                            location = new System.Uri(new System.Uri(url), response.Headers.Location).ToString();
                        }
                        else
                        {
                            var html = await response.Content.ReadAsStringAsync();
                            foreach (Match m in Regex.Matches(html, "<a[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                            {
                                links.Add((Regex.Replace(m.Groups[2].Value, "<[^>]+>", "").Trim(), new System.Uri(new System.Uri(url), System.Net.WebUtility.HtmlDecode(m.Groups[1].Value)).ToString()));
                            }

                            title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                            text = Regex.Replace(Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ");
                            text = Regex.Replace(System.Net.WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    text = "Web page not available: " + ex.Message;
                }

                ui.Post(() =>
                {
                    if (generation != _generation)
                    {
                        return;
                    }

                    if (location != null && hops < 10)
                    {
                        Navigate(location, true, hops + 1);
                        return;
                    }

                    PageTitle = title;
                    PageText = text;
                    Links = links;
                    _client.OnPageFinished(this, url);
                });
                ui.OperationCompleted();
            });
        }

        internal void Follow(string url) => Navigate(url, true, 0);

        sealed class Request : Java.Lang.Object, IWebResourceRequest
        {
            public Request(string url)
            {
                Url = Android.Net.Uri.Parse(url);
            }

            public Android.Net.Uri Url { get; }
            public string Method => "GET";
        }
    }
}
