/*
 * Shows clubs as map markers and returns the club the user picks to the calling activity.
 * MapActivity reads club availabilities and a start location from its intent. A retained
 * WorkerFragment loads the club list from the tee booking service, so a load that is in progress
 * survives a screen rotation. The worker reports back through the activity's OnClubsTask methods:
 * starting shows the progress bar, completion hides it, and errors show a snackbar. A successful
 * result requests the map again so that OnMapReady redraws the markers, and clicking a marker's
 * info window finishes the activity with that club's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Google.Android.Material.Snackbar;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using Fragment = AndroidX.Fragment.App.Fragment;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.Clubs
{
  [Activity(Theme = "@style/Theme.TeeBooking")]
  public class MapActivity : SecondaryActivity, IOnMapReadyCallback
  {
    #region Fields

    private IList<ClubAvailability> _clubAvailabilities;
    private Snackbar _errorSnackbar;
    private bool _isMapSetUp;
    /// <summary>
    /// Maps each marker id to its club id so an info window click can be traced back to a club; it
    /// is rebuilt on every OnMapReady pass.
    /// </summary>
    private readonly IDictionary<string, int> _markerClubMap = new Dictionary<string, int>();
    private LatLng _location;
    private ViewGroup _mainLayout;
    private ProgressBar _progressBar;
    private WorkerFragment _workerFragment;

    private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
    private const string WorkerTag = "WorkerFragment";

    #endregion

    #region Methods

    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);
      
      // Reuse a worker kept from a previous instance of the activity so a rotation picks up its
      // loaded or loading clubs instead of starting over.
      _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

      if (_workerFragment == null)
      {
        _workerFragment = new WorkerFragment();
        SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
      }

      SetTitle(Resource.String.map_title);
      SetContentView(Resource.Layout.activity_map);

      InitializeToolbar();

      _clubAvailabilities = JsonConvert.DeserializeObject<IList<ClubAvailability>>(
        Intent.GetStringExtra(IntentConstants.ClubAvailabilities));      

      // Fixed fallback coordinates are used when the intent carries no location.
      _location = (LatLng) Intent.GetParcelableExtra(IntentConstants.Location) ??
                       new LatLng(-36.8626926, 174.5845973);

      _mainLayout = FindViewById<ViewGroup>(Resource.Id.mainLayout);
      _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);

      var supportMapFragment = (SupportMapFragment) SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment);
      // The first OnMapReady call usually draws nothing until the worker has clubs;
      // OnClubsTaskResult requests the map again to draw them.
      supportMapFragment.GetMapAsync(this);

      if (savedInstanceState != null)
      {
        // If the key is absent, the current visibility is kept as the default.
        var visibility = (ViewStates) savedInstanceState.GetInt(ProgressBarVisibilityKey,
          (int) _progressBar.Visibility);

        SetProgressBarVisibilityInternal(visibility == ViewStates.Visible);
      }
    }

    protected override void OnSaveInstanceState(Bundle outState)
    {
      base.OnSaveInstanceState(outState);

      // Record the progress bar visibility on configuration change to keep it consistent when the
      // screen is rotated.
      outState.PutInt(ProgressBarVisibilityKey, (int) _progressBar.Visibility);
    }

    protected override async void OnStart()
    {
      base.OnStart();

      // Start a load only when there are no clubs and none is running; otherwise redraw from the
      // worker's state, which clears the map if the load is still in progress.
      if (_workerFragment.Clubs == null && !_workerFragment.IsRunning)
      {
        // Load clubs.
        await _workerFragment.GetClubsAsync();
      }
      else
      {
        // Activity has been recreated... update UI accordingly.
        OnClubsTaskResult();
      }
    }

    private void OnClubsTaskCompleted()
    {
      SetProgressBarVisibilityInternal(false);
    }

    /// <summary>
    /// Used for unanticipated errors.
    /// </summary>
    private void OnClubsTaskError()
    {
      _errorSnackbar = Snackbar.Make(_mainLayout, Resource.String.map_loading_clubs_error, Snackbar.LengthLong);
      _errorSnackbar.Show();
    }

    /// <summary>
    /// The message depends on IsConnected, giving a network error when offline and a server error
    /// otherwise; a retry action is added only when a callback is given.
    /// </summary>
    private void OnClubsTaskError(Action callback)
    {
      var message = IsConnected
        ? Resource.String.generic_server_error
        : Resource.String.generic_network_error;

      _errorSnackbar = Snackbar.Make(_mainLayout, message, Snackbar.LengthLong);

      if (callback != null)
      {
        _errorSnackbar.SetAction(Resource.String.generic_retry, view =>
        {
          callback();
        }).SetActionTextColor(ContextCompat.GetColor(this, Resource.Color.PrimaryBright));        
      }

      _errorSnackbar.Show();
    }

    private void OnClubsTaskResult()
    {      
      var supportMapFragment = (SupportMapFragment) SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment);
      supportMapFragment.GetMapAsync(this);
    }

    private void OnClubsTaskStarting()
    {
      SetProgressBarVisibilityInternal(true);
    }

    public void OnMapReady(GoogleMap map)
    {
      // Camera placement and the click handler subscription happen once per activity instance, so
      // repeated calls do not stack extra InfoWindowClick handlers.
      if (!_isMapSetUp)
      {
        var hasFineLocationPermission = ContextCompat.CheckSelfPermission(this,
          Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted;

        map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_location, 10));
        map.MyLocationEnabled = hasFineLocationPermission;
        map.UiSettings.MyLocationButtonEnabled = hasFineLocationPermission;
        map.InfoWindowClick += OnMapInfoWindowClick;

        _isMapSetUp = true;
      }

      map.Clear();
      // Cleared together with the map so marker ids from an earlier pass cannot resolve to clubs.
      _markerClubMap.Clear();

      if (_workerFragment.Clubs != null)
      {
        foreach (var club in _workerFragment.Clubs)
        {
          // Clubs without both coordinates get no marker.
          if (club.Latitude == null || club.Longitude == null)
          {
            continue;
          }

          // A club counts as available when it appears in the availabilities; if that list is
          // null, Count yields null, null > 0 is false, and every marker gets the hue 150 instead
          // of 0.
          var isAvailable = _clubAvailabilities?.Count(c => c.Club.Id == club.Id) > 0;
          var marker = map.AddMarker(new MarkerOptions()
            .SetIcon(BitmapDescriptorFactory.DefaultMarker(isAvailable ? 0f : 150f))
            .SetPosition(new LatLng(club.Latitude.Value, club.Longitude.Value))
            .SetTitle(club.Name));

          _markerClubMap[marker.Id] = club.Id;
        }
      }
    }

    private void OnMapInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
    {
      if (!_markerClubMap.TryGetValue(e.Marker.Id, out var clubId))
      {
        // Records marker ids missing from the map, then ignores the click.
        Analytics.TrackEvent("MapMarkerKeyNotFound", new Dictionary<string, string>
        {
          ["Fragment"] = nameof(MapActivity),
          ["MarkerId"] = e.Marker.Id,
          ["User"] = SecurityManager.User?.Identity?.Name
        });
        return;
      }

      // With an availability list, only clubs listed in it can be picked; when the list is null,
      // the ?? true makes any mapped club selectable.
      if (!(_clubAvailabilities?.Any(c => c.Club.Id == clubId) ?? true))
      {
        return;
      }

      // The chosen club id goes back to the caller as an Ok result.
      var intent = new Intent().PutExtra(IntentConstants.ClubId, clubId);
      SetResult(Result.Ok, intent);
      Finish();
    }

    private void SetProgressBarVisibilityInternal(bool visible)
    {
      _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
    }

    #endregion

    #region Private Types

    private class WorkerFragment : BaseFragment
    {
      #region Fields

      private Task<IList<Club>> _clubsTask;
      private CancellationTokenSource _clubsTaskCancellation;

      #endregion

      #region Methods

      public override void OnCreate(Bundle savedInstanceState)
      {
        base.OnCreate(savedInstanceState);

        // Retained so the fragment and its running task outlive activity recreation.
        RetainInstance = true;
      }

      public override void OnDestroy()
      {
        base.OnDestroy();

        // Cancels a pending load only when the fragment is really destroyed, which a retained
        // fragment avoids on rotation.
        _clubsTaskCancellation?.Cancel();
      }

      public async Task GetClubsAsync()
      {
        // A second call while a load is in flight does nothing.
        if (_clubsTask != null && !_clubsTask.IsCompleted)
        {
          return;
        }

        // The local copy lets the lambda and the finally block keep this call's source even if a
        // later call replaces the field.
        var clubsTaskCancellation = _clubsTaskCancellation = new CancellationTokenSource();

        Activity?.OnClubsTaskStarting();

        try
        {
          _clubsTask = Task.Run(() => TeeBookingService.GetAllClubsAsync(clubsTaskCancellation.Token));
          Clubs = await _clubsTask;
        }
        catch (OperationCanceledException)
        {
          // No error... task was manually cancelled.
          return;
        }
        catch (UnauthorizedAccessException)
        {
          // After login, the whole load is retried.
          SecurityManager.RequireLogin(async () => await GetClubsAsync());
          return;
        }
        catch (ServiceUnreachableException)
        {
          // Service unreachable errors give the user a snackbar with a retry action.
          Activity?.OnClubsTaskError(async () => await GetClubsAsync());
          return;
        }
        catch (Exception)
        {
          // Any other failure shows a message without a retry.
          Activity?.OnClubsTaskError();
          return;
        }
        finally
        {
          // The field is cleared only if no newer call has replaced it.
          if (clubsTaskCancellation == _clubsTaskCancellation)
          {
            _clubsTaskCancellation = null;
          }

          clubsTaskCancellation.Dispose();

          // This runs before each catch's return, so the progress bar is hidden on failure and
          // cancellation too.
          Activity?.OnClubsTaskCompleted();
        }

        // Reached only on success, and it triggers the marker redraw.
        Activity?.OnClubsTaskResult();
      }

      #endregion

      #region Properties

      public IList<Club> Clubs { get; private set; }
      /// <summary>
      /// True only while a task exists and has not completed.
      /// </summary>
      public bool IsRunning => _clubsTask?.IsCompleted == false;

      // Get fragment's parent activity.
      private MapActivity Activity => base.Activity as MapActivity;

      public ITeeBookingService TeeBookingService { get; set; }

      #endregion
    }

    #endregion
  }
}
