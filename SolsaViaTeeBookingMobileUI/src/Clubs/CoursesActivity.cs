/*
 * Lets the user pick a golf course by typing a name or a place, or, with no text, by tapping the
 * current location or a region. The activity owns the views, the adapter and the location client,
 * while a retained WorkerFragment holds the loaded regions, courses and place predictions and runs
 * the service and Places calls, so the data outlives a recreation. Each worker call goes through
 * RunAsync, which cancels the call before it, reports to OnTaskStarting, OnTaskCompleted or
 * OnTaskError, and ends by running an action that stores the lists and calls OnRegionsTaskResult
 * or OnCoursesTaskResult.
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
using Android.Locations;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Google.Places;
using Java.Util;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.Clubs
{
    // Picks a course: by its name or a place as the user types; with no text, near the current location or in a region.
    // The result holds the course as JSON in solsavia.course.
    [Activity(Theme = "@style/Theme.TeeBooking", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class CoursesActivity : SecondaryActivity, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener
    {
        /// <summary>
        /// Request code sent with the location permission request and matched again in
        /// OnRequestPermissionsResult.
        /// </summary>
        private const int LocationPermissionRequest = 1;
        /// <summary>
        /// Tag under which the retained worker is found again when the activity is recreated.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        private CourseSearchAdapter _adapter;
        private Snackbar _errorSnackbar;
        private Geocoder _geocoder;
        private GoogleApiClient _googleApiClient;
        /// <summary>
        /// Last known location, null until OnConnected gets one; while null, region searches send
        /// no coordinates and the current-location item only shows a snackbar.
        /// </summary>
        private Location _location;
        private ViewGroup _mainLayout;
        private ProgressBar _progressBar;
        private EditText _searchText;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // After recreation the retained fragment is found by its tag, with its lists and any
            // running call; only a first creation adds a new one.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetContentView(Resource.Layout.activity_courses);
            SetTitle(Resource.String.select_club);

            InitializeToolbar();

            _geocoder = new Geocoder(this, Locale.Default);
            // Connected in OnStart or once permission is granted, and disconnected in OnStop.
            _googleApiClient = new GoogleApiClient.Builder(this)
                .AddApi(LocationServices.API)
                .AddConnectionCallbacks(this)
                .AddOnConnectionFailedListener(this)
                .Build();

            _mainLayout = FindViewById<ViewGroup>(Resource.Id.mainLayout);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _searchText = FindViewById<EditText>(Resource.Id.courseSearchText);
            // Every text change starts a new search or goes back to the regions; see
            // OnSearchTextChanged.
            _searchText.AfterTextChanged += OnSearchTextChanged;

            _adapter = new CourseSearchAdapter();
            _adapter.ClubItemClicked += OnCourseItemClicked;
            _adapter.CurrentLocationItemClicked += OnCurrentLocationItemClicked;
            _adapter.PlaceItemClicked += OnPlaceItemClicked;
            _adapter.RegionItemClicked += OnRegionItemClicked;

            var recyclerView = FindViewById<RecyclerView>(Resource.Id.courseRecyclerView);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(_adapter);
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // With the permission already granted the client connects at once; otherwise the
            // request is made only while IsFirstRun holds.
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted)
            {
                _googleApiClient.Connect();
            }
            else if (IsFirstRun)
            {
                RequestPermissions(new[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
            }

            // Regions live in the retained worker, so they are fetched once and after a recreation
            // only handed to the adapter again.
            if (_workerFragment.Regions == null)
            {
                await _workerFragment.LoadRegionsAsync();
            }
            else
            {
                OnRegionsTaskResult();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();

            // Pairs with the Connect calls in OnStart and OnRequestPermissionsResult.
            _googleApiClient.Disconnect();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // An empty result array counts as not granted, so the client stays unconnected.
            if (requestCode == LocationPermissionRequest && grantResults?.Length > 0 && grantResults[0] == Permission.Granted)
            {
                _googleApiClient.Connect();
            }
        }

        public async void OnConnected(Bundle connectionHint)
        {
            // GetLastLocation gives null when no fix is known; then no location item text is set
            // and _location stays null.
            _location = LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient);

            if (_location == null)
            {
                return;
            }

            IList<Address> addresses = null;

            try
            {
                addresses = await _geocoder.GetFromLocationAsync(_location.Latitude, _location.Longitude, 1);
            }
            catch (Exception)
            {
                // The place name is only shown; the location itself is still used.
            }

            // Falls back to coordinates with three decimals when the geocoder fails or finds no
            // locality, e.g. 52.37391, 4.8897 shows as "52.374, 4.890".
            _adapter.SetCurrentLocation(addresses?.FirstOrDefault()?.Locality ?? $"{_location.Latitude:0.000}, {_location.Longitude:0.000}");
        }

        public void OnConnectionSuspended(int cause)
        {
        }

        public void OnConnectionFailed(ConnectionResult result)
        {
        }

        protected override void SetHomeAsCloseIndicator()
        {
        }

        private async void OnSearchTextChanged(object sender, EventArgs e)
        {
            // Trimming makes spaces-only text count as empty; null text also takes the empty
            // branch.
            var query = _searchText.Text?.Trim();

            // The adapter gets the query before any result arrives, whichever branch follows.
            _adapter.SetQuery(query);

            if (string.IsNullOrEmpty(query))
            {
                // Clearing the text cancels a search still running, so its results cannot replace
                // the region list.
                _workerFragment.Cancel();

                // A search or a pick may have cancelled the regions' load of OnStart.
                if (_workerFragment.Regions == null)
                {
                    await _workerFragment.LoadRegionsAsync();
                }
            }
            else
            {
                // Each keystroke starts a search and RunAsync cancels the one before, so only the
                // latest query's results are shown.
                await _workerFragment.SearchAsync(query);
            }
        }

        private void OnCourseItemClicked(object sender, CourseSearchAdapter.ItemClickedEventArgs e)
        {
            // e.Index points into the worker's Courses, the list last handed to the adapter by
            // OnCoursesTaskResult.
            var intent = new Intent().PutExtra(IntentConstants.Course, JsonConvert.SerializeObject(_workerFragment.Courses[e.Index]));

            SetResult(Result.Ok, intent);
            Finish();
        }

        private async void OnCurrentLocationItemClicked(object sender, EventArgs e)
        {
            if (_location == null)
            {
                Snackbar.Make(_mainLayout, Resource.String.clubs_locationUnavailable, Snackbar.LengthLong).Show();
                return;
            }

            // A null region id selects the coordinate-only search; the "use my current location"
            // text becomes the heading of the results.
            await _workerFragment.FindNearAsync(null, GetString(Resource.String.clubs_search_use_my_current_location), _location.Latitude, _location.Longitude);
        }

        private async void OnPlaceItemClicked(object sender, CourseSearchAdapter.ItemClickedEventArgs e)
        {
            // e.Index points into Places, the predictions from the last name search.
            await _workerFragment.FindNearPlaceAsync(_workerFragment.Places[e.Index]);
        }

        private async void OnRegionItemClicked(object sender, CourseSearchAdapter.ItemClickedEventArgs e)
        {
            var region = _workerFragment.Regions[e.Index];

            // Coordinates are sent when a location is known and null otherwise.
            await _workerFragment.FindNearAsync(region.Id, region.Name, _location?.Latitude, _location?.Longitude);
        }

        private void OnTaskStarting()
        {
            // A new task hides the error of an earlier one.
            _errorSnackbar?.Dismiss();
            _progressBar.Visibility = ViewStates.Visible;
        }

        private void OnTaskCompleted()
        {
            _progressBar.Visibility = ViewStates.Gone;
        }

        private void OnTaskError(Action retry)
        {
            // IsConnected picks between the server and the network message.
            var message = IsConnected ? Resource.String.generic_server_error : Resource.String.generic_network_error;

            // Indefinite, so it stays until retry is tapped or the next task's OnTaskStarting
            // dismisses it.
            _errorSnackbar = Snackbar.Make(_mainLayout, message, Snackbar.LengthIndefinite);

            // Unexpected errors pass no retry and get a message without an action.
            if (retry != null)
            {
                _errorSnackbar.SetAction(Resource.String.generic_retry, view => retry());
            }

            _errorSnackbar.Show();
        }

        private void OnRegionsTaskResult()
        {
            _adapter.SetRegions(_workerFragment.Regions);
        }

        // Lists the courses found by name, or near a region, the current location or a place, under that name.
        private void OnCoursesTaskResult(string query)
        {
            // After the near searches Places is null, so the place items get null instead of the
            // predictions of a name search.
            _adapter.SetPlaces(_workerFragment.Places);
            _adapter.SetResults(_workerFragment.Courses, query);
        }

        private class WorkerFragment : BaseFragment
        {
            private PlacesClient _placesClient;
            /// <summary>
            /// Source of the call now running; null when none runs, and replaced by each new call.
            /// </summary>
            private CancellationTokenSource _taskCancellation;

            public IList<Course> Courses { get; private set; }

            public IMyGolfService MyGolfService { get; set; }

            public IList<AutocompletePrediction> Places { get; private set; }

            public IList<Region> Regions { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            /// <summary>
            /// Null while the fragment is between activities, which is why every callback uses ?.;
            /// the data fields are still set then.
            /// </summary>
            private new CoursesActivity Activity => base.Activity as CoursesActivity;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Keeps this instance, its lists and its running call across the activity's
                // recreation.
                RetainInstance = true;
                _placesClient = new PlacesClient(Context);
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // A call still running when the fragment is destroyed is cancelled and shows
                // nothing.
                Cancel();
            }

            public void Cancel() => _taskCancellation?.Cancel();

            /// <summary>
            /// The retry passed to RunAsync is this method itself.
            /// </summary>
            public Task LoadRegionsAsync() => RunAsync(async token =>
            {
                var regions = await TeeBookingService.GetAllClubRegionsAsync(token);
                // Returns an action instead of assigning, so RunAsync stores the regions back on
                // the caller's context and only when the call was not cancelled.
                return () =>
                {
                    Regions = regions;
                    Activity?.OnRegionsTaskResult();
                };
            }, LoadRegionsAsync);

            public Task SearchAsync(string query) => RunAsync(async token =>
            {
                // The predictions are started before the course search and awaited after it, so
                // both requests run at once.
                var places = _placesClient.FindAutocompletePredictionsAsync(query);
                var courses = await MyGolfService.FindCourse(query, token);
                return ShowCourses(courses, await places, query);
            }, () => SearchAsync(query));

            public Task FindNearPlaceAsync(AutocompletePrediction prediction) => RunAsync(async token =>
            {
                var place = await _placesClient.FetchPlaceAsync(prediction.PlaceId);
                // Courses are searched around the fetched place's coordinates, available from the
                // current UTC time.
                var courses = await MyGolfService.FindAvailableCourseAsync(DateTime.UtcNow, place.LatLng.Latitude, place.LatLng.Longitude, token);
                return ShowCourses(courses, null, place.Name);
            }, () => FindNearPlaceAsync(prediction));

            public Task FindNearAsync(int? regionId, string near, double? latitude, double? longitude) => RunAsync(async token =>
            {
                // A region id picks the region overload, which also takes the optional
                // coordinates.
                var courses = regionId == null
                    ? await MyGolfService.FindAvailableCourseAsync(DateTime.UtcNow, latitude, longitude, token)
                    : await MyGolfService.FindAvailableCourseAsync(DateTime.UtcNow, regionId.Value, latitude, longitude, token);
                return ShowCourses(courses, null, near);
            }, () => FindNearAsync(regionId, near, latitude, longitude));

            private Action ShowCourses(IList<Course> courses, IList<AutocompletePrediction> places, string query) => () =>
            {
                Courses = courses;
                Places = places;
                Activity?.OnCoursesTaskResult(query);
            };

            // Runs one call at a time (a new one cancels the one before), then hands its result to the screen.
            private async Task RunAsync(Func<CancellationToken, Task<Action>> call, Func<Task> retry)
            {
                // A new call cancels the one before it, so results of an older call never reach
                // the screen.
                _taskCancellation?.Cancel();

                // The local copy lets the finally block tell whether a newer call has replaced the
                // field meanwhile.
                var taskCancellation = _taskCancellation = new CancellationTokenSource();
                var token = taskCancellation.Token;

                Activity?.OnTaskStarting();

                Action showResult;

                try
                {
                    // The call runs off the UI thread; the await returns to the caller's context,
                    // where the handlers below use the views.
                    showResult = await Task.Run(() => call(token));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled call shows no error; the finally block still runs.
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // After a login the same call is made again.
                    SecurityManager.RequireLogin(async () => await retry());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    // Only an unreachable service offers a retry.
                    Activity?.OnTaskError(async () => await retry());
                    return;
                }
                catch (Exception)
                {
                    Activity?.OnTaskError(null);
                    return;
                }
                finally
                {
                    // Example: call A starts, then call B replaces the field; when A ends the
                    // field is B, so A leaves B's progress bar visible and only B hides it.
                    if (taskCancellation == _taskCancellation)
                    {
                        _taskCancellation = null;
                        Activity?.OnTaskCompleted();
                    }

                    taskCancellation.Dispose();
                }

                // A call cancelled after its service returned still shows nothing, e.g. when the
                // text was cleared just as a search finished.
                if (!token.IsCancellationRequested)
                {
                    showResult();
                }
            }
        }
    }
}
