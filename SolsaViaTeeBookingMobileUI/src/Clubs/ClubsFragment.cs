/*
 * Runs the club search tab. Typed text searches clubs by name and places by autocomplete. A
 * region, a place or the device location starts a search for clubs available on the date chosen in
 * a 14-day spinner, and its results open MapActivity. A retained worker fragment makes every
 * TeeBookingService and Places call through one RunAsync. That method counts running tasks for the
 * progress bar, routes login, network and other errors back to the fragment, and drops results
 * whose token was cancelled. Text searches and availability searches share one cancellation
 * source, so each new search cancels the one before. The device location comes from a
 * GoogleApiClient, connected once location permission is held, and is geocoded to a locality
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Google.Places;
using Java.Util;
using Macaron.Utilities;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Clubs
{
    // The clubs tab: finds a club by name, or the clubs available on the selected date in a region, near the current
    // location or near a place, on the map; a club leads to its timeslots (or its green-fee payment).
    public class ClubsFragment : BaseFragment, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener
    {
        /// <summary>
        /// The spinner offers today and the 13 days after it.
        /// </summary>
        const int DayCount = 14;
        const int LocationPermissionRequest = 1;
        /// <summary>
        /// Request code for the map, whose result names the club that was picked.
        /// </summary>
        const int MapRequest = 2;
        const string WorkerTag = "WorkerFragment";

        /// <summary>
        /// Built from the same index range as the spinner items, so a spinner position indexes this
        /// list.
        /// </summary>
        IList<DateTime> _dates;
        Spinner _dateSpinner;
        Snackbar _errorSnackbar;
        Geocoder _geocoder;
        GoogleApiClient _googleApiClient;
        /// <summary>
        /// The last known device position; it is null when unknown or unavailable.
        /// </summary>
        LatLng _location;
        ProgressBar _progressBar;
        SearchAdapter _searchAdapter;
        EditText _searchField;
        WorkerFragment _workerFragment;

        /// <summary>
        /// A spinner with no selection reports −1, and Math.Max turns that into the first date,
        /// today.
        /// </summary>
        DateTime SelectedDate => _dates[Math.Max(0, _dateSpinner.SelectedItemPosition)];

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Without the permission, the request result arrives in OnRequestPermissionsResult,
            // which connects or marks the location unavailable.
            if (ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.AccessFineLocation) == Permission.Denied)
            {
                RequestPermissions(new[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
            }
            else
            {
                _googleApiClient.Connect();
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode != MapRequest || resultCode != (int)Result.Ok)
            {
                return;
            }

            // The club picked on the map is looked up among the last availabilities; an id that is
            // not there does nothing.
            var clubId = data.GetIntExtra(IntentConstants.ClubId, 0);
            var availability = _workerFragment.ClubAvailabilities?.FirstOrDefault(a => a.Club.Id == clubId);

            if (availability != null)
            {
                // A club from the map keeps the course, hole and special flags of its
                // availability.
                NavigateToTimeslots(availability.Club, availability.CourseId, availability.IsNineHole, availability.IsSpecial);
            }
        }

        public async void OnConnected(Bundle connectionHint)
        {
            // The last known location can be null, for example when no fix has been made, which
            // counts as unavailable.
            var location = LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient);

            if (location == null)
            {
                OnLocationUnavailable();
                return;
            }

            _location = new LatLng(location.Latitude, location.Longitude);

            IList<Address> addresses = null;

            try
            {
                // Asks for at most one address; a failure is reported to App Center and the
                // generic current-location label is used.
                addresses = await _geocoder.GetFromLocationAsync(location.Latitude, location.Longitude, 1);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            // The adapter may not exist yet when the connection finishes before the view, hence ?.
            _searchAdapter?.SetCurrentLocation(addresses?.FirstOrDefault()?.Locality ?? GetString(Resource.String.label_current_location));
        }

        public void OnConnectionFailed(ConnectionResult result) => OnLocationUnavailable();

        /// <summary>
        /// A suspended connection keeps the last location and label as they were.
        /// </summary>
        public void OnConnectionSuspended(int cause)
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _geocoder = new Geocoder(Context, Locale.Default);
            // This fragment handles both the connected and the failed callbacks of the client.
            _googleApiClient = new GoogleApiClient.Builder(Context, this, this)
                .AddApi(LocationServices.API)
                .Build();

            // An existing retained worker is reused, so its results survive recreation of the
            // fragment.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_clubs, container, false);

            _searchAdapter = new SearchAdapter();
            _searchAdapter.ClubItemClicked += OnClubItemClicked;
            _searchAdapter.CurrentLocationItemClicked += OnCurrentLocationItemClicked;
            _searchAdapter.PlaceItemClicked += OnPlaceItemClicked;
            _searchAdapter.RegionItemClicked += OnRegionItemClicked;
            // Regions may still be null here on the first view; OnRegionsResult fills them in
            // later.
            _searchAdapter.SetRegions(_workerFragment.Regions);

            var recyclerView = view.FindViewById<RecyclerView>(Resource.Id.searchRecyclerView);
            recyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            recyclerView.SetAdapter(_searchAdapter);

            // Each day from the device's today is converted with ToUniversalTimeFromAppTime, and
            // that value is what searches and navigation receive.
            _dates = Enumerable.Range(0, DayCount).Select(i => DateTime.Today.AddDays(i).ToUniversalTimeFromAppTime()).ToList();
            _dateSpinner = view.FindViewById<Spinner>(Resource.Id.dateSpinner);
            _dateSpinner.Adapter = new ArrayAdapter(Context, Android.Resource.Layout.SimpleSpinnerItem,
                _dates.Select(d => (object)GetString(Resource.String.clubs_search_date, d.ToJavaDate())).ToList());
            // A new date only changes the adapter's display; results already loaded are not
            // fetched again.
            _dateSpinner.ItemSelected += (sender, e) =>
            {
                _searchAdapter.SetSelectedDate(SelectedDate);
                _searchAdapter.NotifyDataSetChanged();
            };

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);

            _searchField = view.FindViewById<EditText>(Resource.Id.searchField);
            _searchField.TextChanged += OnSearchFieldTextChanged;

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            _errorSnackbar?.Dismiss();
            // Disconnected with the view; OnActivityCreated connects again when the fragment comes
            // back.
            _googleApiClient.Disconnect();
        }

        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            // Hiding the tab removes its error, and showing it again refreshes the title and any
            // pending message.
            if (hidden)
            {
                _errorSnackbar?.Dismiss();
            }
            else
            {
                OnShown();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode != LocationPermissionRequest)
            {
                return;
            }

            // An empty result, as from a cancelled request, counts as a refusal.
            if (grantResults?.Length > 0 && grantResults[0] == Permission.Granted)
            {
                _googleApiClient.Connect();
            }
            else
            {
                OnLocationUnavailable();
            }
        }

        public override async void OnStart()
        {
            base.OnStart();

            // A hidden tab shows neither its title nor its message until OnHiddenChanged reports
            // it shown.
            if (!IsHidden)
            {
                OnShown();
            }

            // Regions are requested whenever none are held, so a failed load is tried again on the
            // next start.
            if (_workerFragment.Regions == null)
            {
                await _workerFragment.GetRegionsAsync();
            }
        }

        void OnAvailableClubsResult(LatLng location)
        {
            // The map centre is the location the search used, else the first club with both
            // coordinates, else the device location. A region search passes no location, so the
            // first located club is used.
            var club = _workerFragment.ClubAvailabilities?.Select(a => a.Club).FirstOrDefault(c => c.Latitude != null && c.Longitude != null);
            location = location ?? (club != null ? new LatLng(club.Latitude.Value, club.Longitude.Value) : _location);

            var intent = new Intent(Context, typeof(MapActivity))
                .PutExtra(IntentConstants.ClubAvailabilities, JsonConvert.SerializeObject(_workerFragment.ClubAvailabilities));

            // With no centre at all, the map starts without a location extra.
            if (location != null)
            {
                intent.PutExtra(IntentConstants.Location, location);
            }

            StartActivityForResult(intent, MapRequest);
        }

        void OnClubItemClicked(object sender, SearchAdapter.ItemClickedEventArgs e)
        {
            var club = _workerFragment.Clubs[e.Index];

            // A club with UFP and no TBP goes to green-fee payment only once the selected date's
            // start has passed; later dates go to its timeslots.
            if (club.HasUFP && !club.HasTBP && DateTime.UtcNow >= SelectedDate)
            {
                NavigateToGreenFeePaymentDetails(club);
            }
            else
            {
                NavigateToTimeslots(club, club.CourseId, club.IsNineHole, false);
            }
        }

        async void OnCurrentLocationItemClicked(object sender, EventArgs e)
        {
            // The location is copied now, so the search uses the value at the moment of the click
            // even if OnLocationUnavailable clears the field later.
            var location = _location;

            if (location == null)
            {
                Snackbar.Make(View, Resource.String.clubs_locationUnavailable, Snackbar.LengthLong).Show();
                return;
            }

            await _workerFragment.FindAvailableClubsAsync(SelectedDate, null, () => Task.FromResult(location));
        }

        void OnLocationUnavailable()
        {
            _location = null;
            _searchAdapter?.SetCurrentLocation(GetString(Resource.String.clubs_locationUnavailable));
        }

        async void OnPlaceItemClicked(object sender, SearchAdapter.ItemClickedEventArgs e)
        {
            var placeId = _workerFragment.Places[e.Index].PlaceId;

            // The place id is resolved to coordinates inside the search work; a place that cannot
            // be found gives a null location.
            await _workerFragment.FindAvailableClubsAsync(SelectedDate, null, async () => (await _workerFragment.PlacesClient.FetchPlaceAsync(placeId))?.LatLng);
        }

        async void OnRegionItemClicked(object sender, SearchAdapter.ItemClickedEventArgs e)
        {
            // A region search passes the region id and no location.
            await _workerFragment.FindAvailableClubsAsync(SelectedDate, _workerFragment.Regions[e.Index].Id, null);
        }

        void OnRegionsResult() => _searchAdapter?.SetRegions(_workerFragment.Regions);

        async void OnSearchFieldTextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            var query = _searchField.Text;

            // The adapter follows the text even when it is blank.
            _searchAdapter.SetQuery(query);

            if (string.IsNullOrWhiteSpace(query))
            {
                // Blank text only cancels a running search; the clubs and places already found
                // stay in the worker.
                _workerFragment.CancelSearch();
                return;
            }

            await _workerFragment.SearchAsync(query);
        }

        void OnSearchResult()
        {
            _searchAdapter?.SetClubs(_workerFragment.Clubs);
            _searchAdapter?.SetPlaces(_workerFragment.Places);
        }

        // Shows the tab's title and the message that a finished job left on the activity's Intent.
        void OnShown()
        {
            Activity.SetTitle(Resource.String.label_clubs);

            if (Activity.Intent.HasExtra(IntentConstants.Message))
            {
                // The message is removed after showing, so it appears once even when the tab is
                // shown again.
                Snackbar.Make(View, Activity.Intent.GetIntExtra(IntentConstants.Message, 0), Snackbar.LengthLong).Show();
                Activity.Intent.RemoveExtra(IntentConstants.Message);
            }
        }

        void OnTasksChanged()
        {
            // Task changes can arrive before the view exists or after it is gone.
            if (_progressBar != null)
            {
                _progressBar.Visibility = _workerFragment.IsRunning ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        void OnTaskError(Action retry)
        {
            // Errors are dropped while the tab is not added, is detached or is hidden.
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            // A null retry marks an unexpected error, which gets no retry action; otherwise the
            // text depends on whether the device is connected.
            if (retry == null)
            {
                _errorSnackbar = Snackbar.Make(View, Resource.String.error_generic, Snackbar.LengthLong);
            }
            else
            {
                _errorSnackbar = Snackbar.Make(View, ((BaseActivity)Activity).IsConnected ? Resource.String.generic_server_error : Resource.String.generic_network_error, Snackbar.LengthLong)
                    .SetAction(Resource.String.generic_retry, view => retry())
                    .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.accent));
            }

            _errorSnackbar.Show();
        }

        void NavigateToGreenFeePaymentDetails(Club club)
        {
            // A new payment for the selected date starts with no players, 18 holes, four places
            // and course 0 when the club has none.
            var payment = new GreenFeePayment
            {
                ClubId = club.Id,
                CourseId = club.CourseId ?? 0,
                Date = SelectedDate,
                Entries = new List<GreenFeePaymentEntry>(),
                IsNineHole = false,
                MaxPlayerCount = 4
            };

            StartActivity(new Intent(Context, typeof(SecondaryActivity))
                .PutExtra(IntentConstants.GreenFeePayment, JsonConvert.SerializeObject(payment))
                .PutExtra(Constants.ContentFragment, typeof(GreenFeePayments.GreenFeePaymentDetailsFragment).FullName));
        }

        // The member flow when signed in; a guest's timeslots are filtered as the club's course and price are.
        void NavigateToTimeslots(Club club, int? courseId, bool? isNineHole, bool? isSpecial)
        {
            // A signed-in user is a member; only a guest gets the course, hole and special
            // filters. The date is sent as ticks.
            var isMember = SecurityManager.User.Identity.IsAuthenticated;
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra(Constants.ContentFragment, typeof(Bookings.TimeslotsFragment).FullName)
                .PutExtra(IntentConstants.Club, JsonConvert.SerializeObject(club))
                .PutExtra(IntentConstants.Date, SelectedDate.Ticks)
                .PutExtra(IntentConstants.IsMember, isMember);

            if (!isMember)
            {
                intent.PutExtra(IntentConstants.CourseId, courseId ?? 0)
                    .PutExtra(IntentConstants.IsNineHole, isNineHole ?? false)
                    .PutExtra(IntentConstants.IsSpecial, isSpecial ?? false);
            }

            StartActivity(intent);
        }

        class WorkerFragment : BaseFragment
        {
            /// <summary>
            /// Cancelled in OnDestroy; every search token is linked to it, and the regions request
            /// runs on it directly.
            /// </summary>
            readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
            /// <summary>
            /// Source of the current text or availability search; NewSearch replaces it each time.
            /// </summary>
            CancellationTokenSource _search;
            /// <summary>
            /// The regions request in flight, shared so that repeated starts do not send it twice.
            /// </summary>
            Task _regionsTask;
            /// <summary>
            /// Number of RunAsync calls in progress; the progress bar shows while it is above zero.
            /// </summary>
            int _running;

            public IList<ClubAvailability> ClubAvailabilities { get; private set; }

            public IList<Club> Clubs { get; private set; }

            public bool IsRunning => _running > 0;

            public IList<AutocompletePrediction> Places { get; private set; }

            public PlacesClient PlacesClient { get; private set; }

            public IList<Region> Regions { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            new ClubsFragment ParentFragment => base.ParentFragment as ClubsFragment;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // The worker outlives the fragment's recreation, keeping its results and running
                // tasks.
                RetainInstance = true;
                PlacesClient = new PlacesClient(Context);
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                _lifetime.Cancel();
            }

            public void CancelSearch() => _search?.Cancel();

            /// <summary>
            /// Shares NewSearch with SearchAsync, so starting either one cancels the other.
            /// </summary>
            public Task FindAvailableClubsAsync(DateTime date, int? regionId, Func<Task<LatLng>> getLocation) => RunAsync(NewSearch(), async token =>
            {
                var location = getLocation == null ? null : await getLocation();
                // A region id takes precedence; otherwise the location is used, with null
                // coordinates when there is none.
                var clubs = regionId is int id
                    ? await TeeBookingService.FindAvailableClubsAsync(date, id, token)
                    : await TeeBookingService.FindAvailableClubsAsync(date, location?.Latitude, location?.Longitude, token);
                return (clubs, location);
            }, result =>
            {
                ClubAvailabilities = result.clubs;
                ParentFragment?.OnAvailableClubsResult(result.location);
            });

            public Task GetRegionsAsync()
            {
                // An unfinished request is returned instead of starting another; a finished or
                // failed one allows a new request.
                if (_regionsTask?.IsCompleted == false)
                {
                    return _regionsTask;
                }

                return _regionsTask = RunAsync(_lifetime.Token, token => TeeBookingService.GetAllClubRegionsAsync(token), regions =>
                {
                    Regions = regions;
                    ParentFragment?.OnRegionsResult();
                });
            }

            /// <summary>
            /// Clubs are fetched first, then place predictions; both must succeed for either to be
            /// shown.
            /// </summary>
            public Task SearchAsync(string query) => RunAsync(NewSearch(), async token =>
                (await TeeBookingService.FindClubsAsync(query, token), await PlacesClient.FindAutocompletePredictionsAsync(query)), result =>
            {
                (Clubs, Places) = result;
                ParentFragment?.OnSearchResult();
            });

            // A new search of the user replaces the one before.
            CancellationToken NewSearch()
            {
                // The old source is cancelled and disposed, and the new one is linked to
                // _lifetime, so destroying the worker also cancels the search.
                _search?.Cancel();
                _search?.Dispose();
                _search = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                return _search.Token;
            }

            async Task RunAsync<T>(CancellationToken token, Func<CancellationToken, Task<T>> work, Action<T> onResult)
            {
                T result;

                // The count goes up before the work and down in finally. With a search and the
                // regions load both running it is 2, and the bar hides only when both have ended.
                _running++;
                ParentFragment?.OnTasksChanged();

                try
                {
                    // Passing the token to Task.Run also cancels work that has not started yet.
                    result = await Task.Run(() => work(token), token);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled task ends silently; the finally block still lowers the count.
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // After login the same work runs again with the same token and result handler.
                    SecurityManager.RequireLogin(() => RunAsync(token, work, onResult));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    // The retry runs the same work with the same token, so a search replaced in
                    // the meantime stays cancelled.
                    ParentFragment?.OnTaskError(() => RunAsync(token, work, onResult));
                    return;
                }
                catch (Exception e)
                {
                    // Unexpected errors are tracked with the fragment's name before the generic
                    // message shows.
                    Crashes.TrackError(e, new Dictionary<string, string> { { "Fragment", nameof(ClubsFragment) } });
                    ParentFragment?.OnTaskError(null);
                    return;
                }
                finally
                {
                    _running--;
                    ParentFragment?.OnTasksChanged();
                }

                // A result whose search was cancelled after the work finished is dropped, so an
                // older search cannot overwrite a newer one.
                if (!token.IsCancellationRequested)
                {
                    onResult(result);
                }
            }
        }
    }
}
