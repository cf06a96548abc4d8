/*
 * Shows the member's bookings screen. The screen is one list built from bookings, auto bookings,
 * suggestions, green-fee receipts, nearby green-fee clubs, active scorecards and the club check-in
 * record. A retained child WorkerFragment runs the service calls one after another and reports
 * back through OnBookingsTaskStarting, OnBookingsTaskError, OnBookingsTaskCompleted and
 * OnBookingsTaskResult, and the last of these binds the worker's lists to a BookingAdapter. When
 * location permission is granted, a GoogleApiClient supplies the last known position. That
 * position is stored as coordinates for the club search and reverse-geocoded into a locality
 * subtitle, which is also broadcast. Taps open SecondaryActivity with the target fragment's type
 * name and JSON extras, and OK results come back through OnActivityResult to show a message and
 * reload.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Gms.Maps.Model;
using Android.Gms.Location.Places;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.FloatingActionButton;
using Google.Android.Material.Snackbar;
using Google.Android.Material.BottomNavigation;
using AndroidX.LocalBroadcastManager.Content;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Java.Util;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Macaron.Content;
using Macaron.Widgets;
using Macaron.Behaviours;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.UI.CheckIns;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using SolsaVia.Security;
using SolsaVia.Services;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings {
    /// <summary>
    /// Implements the Google API client callbacks so that the client built in OnCreate reports
    /// connection success and failure straight to this fragment.
    /// </summary>
    public class BookingsFragment : BaseFragment, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener {

        /// <summary>
        /// e.Position is used as an index into the worker's AutoBookings list, not into the whole
        /// list of rows. The detail screen gets the entry as JSON and the fragment to host by its
        /// full type name. Under BookingUpdateRequest, an OK result makes OnActivityResult reload
        /// the data.
        /// </summary>
        private void OnBookingAdapterAutoBookingItemClicked(object sender, BookingAdapter.ItemClickedEventArgs e) {
            var autoBooking = _workerFragment.AutoBookings[e.Position];
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("solsavia.autoBooking", JsonConvert.SerializeObject(autoBooking))
                .PutExtra("ContentFragment", typeof(AutoBookingFragment).FullName);
            StartActivityForResult(intent, BookingUpdateRequest);
        }

        /// <summary>
        /// Same flow as the auto-booking click, but the position indexes the worker's Bookings list
        /// and MemberBookingFragment hosts the detail.
        /// </summary>
        private void OnBookingAdapterBookingItemClicked(object sender, BookingAdapter.ItemClickedEventArgs e) {
            var booking = _workerFragment.Bookings[e.Position];
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("solsavia.booking", JsonConvert.SerializeObject(booking))
                .PutExtra("ContentFragment", typeof(MemberBookingFragment).FullName);
            StartActivityForResult(intent, BookingUpdateRequest);
        }

        /// <summary>
        /// The "solsavia.message" extra holds a string resource id, and 0 is the fallback when the
        /// extra is absent. The method is async void, so callers continue before the reload ends,
        /// and GetBookingsAsync returns at once if a load is still running.
        /// </summary>
        private async void OnBookingUpdateResult(Intent data) {
            Snackbar.Make(View, data.GetIntExtra("solsavia.message", 0), Snackbar.LengthLong).Show();
            // Update bookings on success
            await _workerFragment.GetBookingsAsync();
        }

        /// <summary>
        /// Opens an empty new-booking screen with no extras. It reuses BookingUpdateRequest, so a
        /// successful creation shows its message and refreshes the list like an edit does.
        /// </summary>
        private void OnCreateBookingButtonClick(object sender, EventArgs e) {
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("ContentFragment", typeof(NewBookingFragment).FullName);
            StartActivityForResult(intent, BookingUpdateRequest);
        }

        /// <summary>
        /// Returns at once once a subtitle has been set through SetLocation, so a repeated
        /// connection does not look up the location again.
        /// </summary>
        public void OnConnected(Bundle connectionHint) {
            if (_selectedLocation != null)
                return;
            Android.Locations.Location location = null;
            try {
                // GetLastLocation can throw a Java exception. It is logged to App Center and then
                // handled like an unknown location.
                location = LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient);
            } catch (Java.Lang.Exception ex) {
                Crashes.TrackError(ex);
            }

            // These coordinates feed the worker's green-fee club search. When they are null, the
            // search gets null latitude and longitude.
            _selectedCoords = (location == null) ? null : new LatLng(location.Latitude, location.Longitude);

            // A load starts only if no green-fee clubs are held yet and nothing is running. It
            // starts before the null-location branch, so it runs whether or not a position was
            // found, and the club search reads the coordinates stored just above.
            if ((_workerFragment.GreenFeeClubs?.Count ?? 0) == 0 && !_workerFragment.IsRunning)
                Activity.RunOnUiThread(async () => await _workerFragment.GetBookingsAsync());

            if (location == null) {
                // Could not determine the current location. Deal with it.
                SetLocation(GetString(Resource.String.bookingPageHeaderSubtitleLocationUnknown));
                return;
            }

            // Reverse geocoding runs inside Task.Run to keep the blocking call off the UI thread,
            // asking for at most one address. Errors are logged and leave addresses null.
            async void onLocationLookup() {
                IList<Android.Locations.Address> addresses = null;
                try {
                    addresses = await Task.Run(() => _geocoder.GetFromLocationAsync(location.Latitude, location.Longitude, 1));
                } catch (Exception ex) {
                    Crashes.TrackError(ex);
                }

                // Only a non-empty result changes anything. The first address's locality is
                // broadcast on "solsavia.location" under the same extra key for other listeners
                // and shown as the subtitle. A failed or empty lookup leaves the subtitle
                // unchanged.
                if ((addresses?.Count ?? 0) != 0) {
                    _currentLocation = addresses?.First().Locality;
                    var intent = new Intent("solsavia.location")
                        .PutExtra("solsavia.location", _currentLocation);
                    LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);
                    SetLocation(_currentLocation);
                }
            }

            // The lookup is started from the UI thread, so the code after its await, which touches
            // the adapter, resumes on the UI thread too.
            Activity.RunOnUiThread(onLocationLookup);
        }

        /// <summary>
        /// If Google Play services offers a resolution, its activity is started, and
        /// OnActivityResult reconnects on an OK result under GoogleApiResolutionRequest. Otherwise
        /// the subtitle becomes "unknown" and the data loads without coordinates if no clubs are
        /// held and nothing is running.
        /// </summary>
        public async void OnConnectionFailed(ConnectionResult result) {
            if (result.HasResolution) {
                result.StartResolutionForResult(Activity, GoogleApiResolutionRequest);
            } else {
                SetLocation(GetString(Resource.String.bookingPageHeaderSubtitleLocationUnknown));

                if (_workerFragment.GreenFeeClubs?.Count == null || _workerFragment.GreenFeeClubs.Count == 0)
                    if (!_workerFragment.IsRunning)
                        await _workerFragment.GetBookingsAsync();
            }
        }

        public void OnConnectionSuspended(int cause) {
            // Do nothing.
        }

        /// <summary>
        /// Called from the worker's finally block, so it runs after success, errors and
        /// cancellation alike. While the fragment is not added, is detached or is hidden, it
        /// returns without touching views. Otherwise it hides the full-screen progress bar and
        /// stops the pull-to-refresh spinner.
        /// </summary>
        private void OnBookingsTaskCompleted() {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            SetProgressBarVisibility(false);

            if (_swipeRefreshLayout.Refreshing)
                _swipeRefreshLayout.Refreshing = false;
        }

        /// <summary>
        /// Used for errors that are not retried. It shows a short snackbar with the generic load
        /// error.
        /// </summary>
        private void OnBookingsTaskError() {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            _errorSnackbar = Snackbar.Make(View, Resource.String.errorGetBookings, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Retry variant for unreachable-service errors. Connected gives errorGetBookings, and not
        /// connected gives connectionError. The long snackbar's retry action runs the callback,
        /// which starts the same load again.
        /// </summary>
        private void OnBookingsTaskError(Action callback) {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            int message = (((BaseActivity)Activity).IsConnected) ? Resource.String.errorGetBookings : Resource.String.connectionError;

            _errorSnackbar = Snackbar.Make(View, message, Snackbar.LengthLong)
                .SetAction(Resource.String.retry, (View view) => callback())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));

            _errorSnackbar.Show();
        }

        /// <summary>
        /// Unlike the other callbacks, this does not return when the fragment is hidden, so a
        /// hidden screen still gets fresh data. The adapter is created and its click handlers
        /// attached only on the first call, and later calls only pass new data. The stored subtitle
        /// is handed over at creation because SetLocation can only store the name while no adapter
        /// exists.
        /// </summary>
        private void OnBookingsTaskResult() {
            if (!IsAdded || IsDetached)
                return;

            var adapter = _bookingRecyclerView.GetAdapter() as BookingAdapter;
            if (adapter == null) {
                adapter = new BookingAdapter();
                adapter.AutoBookingItemClicked += OnBookingAdapterAutoBookingItemClicked;
                adapter.BookingItemClicked += OnBookingAdapterBookingItemClicked;
                adapter.GreenFeeClubItemClicked += OnBookingAdapterGreenFeeClubItemClicked;
                adapter.ViewGreenFeePaymentItemsClicked += OnBookingAdapterViewPaymentsItemClicked;
                adapter.ActiveScorecardItemClicked += OnActiveScorecardItemClicked;
                adapter.ActionButtonClicked += OnActionButtonClicked;
                adapter.SetLocation(_selectedLocation);
                _bookingRecyclerView.SetAdapter(adapter);
            }
            adapter.SetData(_workerFragment.Bookings, _workerFragment.AutoBookings, _workerFragment.BookingSuggestions, 
                            _workerFragment.GreenFeePayments, _workerFragment.GreenFeeClubs,
                            _workerFragment.ActiveScorecards,
                            _workerFragment.CheckInRecord);

            // ItemCount covers every list passed in, so the empty message shows only when all of
            // them produce no rows.
            if (adapter.ItemCount == 0) {
                _noDataText.Text = GetString(Resource.String.noBookings);
                _noDataText.Visibility = ViewStates.Visible;
            } else {
                _noDataText.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// The full-screen progress bar appears only when the list has no rows. On a refresh, the
        /// existing rows stay visible.
        /// </summary>
        private void OnBookingsTaskStarting() {
            if ((_bookingRecyclerView.GetAdapter()?.ItemCount ?? 0) == 0)
                SetProgressBarVisibility(true);
        }

        /// <summary>
        /// Same message choice and retry action as OnBookingsTaskError(Action), used when loading
        /// one scorecard fails.
        /// </summary>
        private void OnGetScorecardTaskError(Action callback) {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            int message = (((BaseActivity)Activity).IsConnected) ? Resource.String.errorGetBookings : Resource.String.connectionError;

            _errorSnackbar = Snackbar.Make(View, message, Snackbar.LengthLong)
                .SetAction(Resource.String.retry, (View view) => callback())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));

            _errorSnackbar.Show();
        }
        
        /// <summary>
        /// The position indexes the worker's GreenFeeClubs list. The club's course, nine-hole flag
        /// and special flag are passed on to start a payment for that club on the fragment's date.
        /// </summary>
        private void OnBookingAdapterGreenFeeClubItemClicked(object sender, BookingAdapter.ItemClickedEventArgs e) {
            var club = _workerFragment.GreenFeeClubs[e.Position];
            if (club == null)
                // This should never happen.
                Analytics.TrackEvent("NoGreenFeeClubItem", new Dictionary<string, string> {
                    { "Fragment", "ClubsFragment.OnClubAdapterGreenFeeClubItemClicked"},
                    { "Date", _date.ToShortDateString() },
                    { "User", SecurityManager.User.Identity.Name }
                });
            NavigateToGreenFeePaymentDetails(club.Club, club.CourseId, club.IsNineHole, club.IsSpecial);
        }

        /// <summary>
        /// The event arguments are not used. Any "view payments" click opens the same receipts
        /// list.
        /// </summary>
        private void OnBookingAdapterViewPaymentsItemClicked(object sender, BookingAdapter.ViewPaymentsClickedEventArgs e) {
            NavigateToGreenFeePayments();
        }

        /// <summary>
        /// Reduces the club to its id and passes it to the overload below.
        /// </summary>
        private void NavigateToGreenFeePaymentDetails(Club club, int? courseId, bool? isNineHole, bool? isSpecial) {
            NavigateToGreenFeePaymentDetails(club.Id, courseId, isNineHole, isSpecial);
        }

        /// <summary>
        /// Builds an empty payment draft. A null course becomes 0 and a null nine-hole flag becomes
        /// false, for example (42, null, null, null) gives ClubId 42, CourseId 0 and IsNineHole
        /// false. The player limit is 4, and the date is the UTC time taken in OnCreate.
        /// </summary>
        private void NavigateToGreenFeePaymentDetails(int clubId, int? courseId,
                                                      bool? isNineHole, bool? isSpecial) {
            var payment = new GreenFeePayment {
                ClubId = clubId,
                CourseId = courseId ?? default(int),
                Entries = new List<GreenFeePaymentEntry>(),
                Date = _date,
                IsNineHole = isNineHole ?? false,
                MaxPlayerCount = 4
            };
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("solsavia.greenFeePayment", JsonConvert.SerializeObject(payment))
                .PutExtra("ContentFragment", typeof(GreenFeePayments.GreenFeePaymentDetailsFragment).FullName);
            StartActivityForResult(intent, GreenFeePaymentRequest);
        }

        /// <summary>
        /// Started without a request code, so returning from the receipts screen does not reload
        /// this list.
        /// </summary>
        private void NavigateToGreenFeePayments() {
            var contFrag = typeof(GreenFeePayments.ReceiptsFragment).FullName;
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("ContentFragment", contFrag);
            StartActivity(intent);
        }

        /// <summary>
        /// The scorecard comes from the event arguments, not from a worker list. It opens
        /// RoundSetupFragment with the edit-mode extra set to false.
        /// </summary>
        private void OnActiveScorecardItemClicked(object sender, BookingAdapter.ActiveScorecardItemClickedEventArgs args) {
            var scorecard = args.Scorecard;
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(scorecard))
                .PutExtra("solsavia.scorecard.isEditMode", false)
                .PutExtra("ContentFragment", typeof(RoundSetupFragment).FullName);
            StartActivityForResult(intent, RoundSetupRequest);
        }

        /// <summary>
        /// Scorecard creation takes precedence over green-fee payment. If the check-in record is
        /// null, or neither flag is true, the click does nothing. The payment path uses the
        /// check-in club id, or 0 if it is missing, with no course and a full round.
        /// </summary>
        private void OnActionButtonClicked(object sender, EventArgs args) {
            var checkInRecord = _workerFragment.CheckInRecord;
            if (checkInRecord?.CanCreateScorecard == true) {
                var intent = new Intent(Context, typeof(SecondaryActivity))
                    .PutExtra("ContentFragment", typeof(MemberScorecardDetailFragment).FullName);
                StartActivityForResult(intent, CreateScorecardRequest);
            } else if (checkInRecord?.AppGreenFeePaymentEnabled == true)
                NavigateToGreenFeePaymentDetails(checkInRecord.ClubId.GetValueOrDefault(), 
                                                 null, false, false);
        }

        /// <summary>
        /// A null scorecard means the fetch failed, and the worker has already shown a retry
        /// snackbar, so no screen opens.
        /// </summary>
        private async void NavigateToScoreEntry(int scorecardId) {
            var scorecard = await _workerFragment.GetScorecard(scorecardId);
            if (scorecard == null)
                return;
            
            var intent = new Intent(Context, typeof(ScoreEntryViewPagerActivity))
                .PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(scorecard));
            StartActivity(intent);            
        }

        /// <summary>
        /// While loading, the refresh layout is made Invisible rather than Gone, so it keeps its
        /// space, and the progress bar shows. When loading ends, the progress bar is removed with
        /// Gone.
        /// </summary>
        private void SetProgressBarVisibility(bool visible) {
            _swipeRefreshLayout.Visibility = (visible) ? ViewStates.Invisible : ViewStates.Visible;
            _progressBar.Visibility = (visible) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Stores the name even when no adapter exists yet, so that OnBookingsTaskResult can pass
        /// it on when it creates the adapter.
        /// </summary>
        private void SetLocation(string name) {
            _selectedLocation = name;
            var adapter = _bookingRecyclerView.GetAdapter() as BookingAdapter;
            adapter?.SetLocation(_selectedLocation);
        }

        /// <summary>
        /// Headless child fragment that owns the service tasks, their cancellation sources and the
        /// loaded lists. Retaining it lets an activity re-creation find it again by WorkerTag with
        /// its data and running tasks intact.
        /// </summary>
        private class WorkerFragment : BaseFragment {
            public override void OnCreate(Bundle savedInstanceState) {
                base.OnCreate(savedInstanceState);
                RetainInstance = true;
            }

            public override void OnDestroy() {
                base.OnDestroy();
                // Cancels the bookings request's token, if one is in flight, when the retained
                // worker itself is destroyed.
                _bookingsTaskCancellation?.Cancel();
            }

            /// <summary>
            /// Returns at once while any of the four requests is unfinished, so triggers that
            /// arrive together collapse into one load. These triggers include pull-to-refresh,
            /// OnStart, OnHiddenChanged and the location callbacks. The four requests run in
            /// sequence, and each result is stored before the next one starts.
            /// </summary>
            public async Task GetBookingsAsync() {
                if (_bookingsTask?.IsCompleted == false || _gfClubsTask?.IsCompleted == false
                    || _feePaymentsTask?.IsCompleted == false || _activeScorecardsTask?.IsCompleted == false)
                    return;

                // The locals keep this run's sources for the finally block. The fields are cleared
                // there only if they still point to them, so a later run's sources are never
                // cleared by an earlier run.
                var bookingsTaskCancellation = _bookingsTaskCancellation = new CancellationTokenSource();
                var gfClubsTaskCancellation = _gfClubsTaskCancellation = new CancellationTokenSource();
                var feePaymentsTaskCancellation = _feePaymentsTaskCancellation = new CancellationTokenSource();
                var activeScorecardsTaskCancellation = _activeScorecardsTaskCancellation = new CancellationTokenSource();

                // Called before the first await, so the progress bar shows right away.
                ParentFragment?.OnBookingsTaskStarting();
                try {
                    _bookingsTask = Task.Run(() =>
                        TeeBookingService.GetBookingsAndSuggestionsAsync(null, null,
                            cancellationToken: bookingsTaskCancellation.Token));
                    var (bookings, autoBookings, suggestions, autoSuggestions) = await _bookingsTask;

                    var list = new List<IBookingSuggestion>();
                    Bookings = bookings;
                    AutoBookings = autoBookings;
                    if (suggestions != null)
                        list.AddRange(suggestions);
                    if (autoSuggestions != null)
                        list.AddRange(autoSuggestions);
                    // Merges both kinds of suggestion into one list ordered by date, using Date
                    // for a BookingSuggestion and StartDate for an AutoBookingSuggestion. For
                    // example, a suggestion dated the 12th and an auto suggestion starting the
                    // 10th come out with the auto suggestion first.
                    BookingSuggestions = list.OrderBy(s => ((s as BookingSuggestion)?.Date ?? ((AutoBookingSuggestion)s).StartDate)).ToList();

                    // Reads the parent's date and coordinates when this step starts, so a location
                    // that arrived during the bookings call is already used.
                    _gfClubsTask = Task.Run(() => 
                        TeeBookingService.FindUnattendedGreenFeePaymentClubs(ParentFragment._date,
                                                                             ParentFragment._selectedCoords?.Latitude,
                                                                             ParentFragment._selectedCoords?.Longitude,
                                                                             cancellationToken: gfClubsTaskCancellation.Token));
                    GreenFeeClubs = await _gfClubsTask;

                    _feePaymentsTask = Task.Run(() => 
                        TeeBookingService.GetFeePaymentReceipts(ParentFragment._date,
                                                                cancellationToken: feePaymentsTaskCancellation.Token));
                    GreenFeePayments = await _feePaymentsTask;

                    _activeScorecardsTask = Task.Run(() =>
                        ScorecardService.GetActiveScorecardsAndCheckInRecord(
                            cancellationToken: activeScorecardsTaskCancellation.Token));
                    // The check-in record decides what the adapter's action button does in
                    // OnActionButtonClicked.
                    var (scorecards, checkInRecord) = await _activeScorecardsTask;
                    ActiveScorecards = scorecards;
                    CheckInRecord = checkInRecord;
                } catch (OperationCanceledException) {
                    // Task was cancelled deliberately.
                    return;
                } catch (SolsaVia.Services.UnauthorizedAccessException) {
                    // After the user logs in, the whole load runs again. In every catch branch
                    // OnBookingsTaskResult is skipped, so the adapter keeps its previous rows,
                    // while lists set before the failure keep their new values.
                    SecurityManager.RequireLogin(async () => await GetBookingsAsync());
                    return;
                } catch (ServiceUnreachableException) {
                    // An unreachable service gets a snackbar whose retry action reruns the full
                    // load.
                    ParentFragment?.OnBookingsTaskError(async () => await GetBookingsAsync());
                    return;
                } catch (Exception) {
                    // Any other failure gets a plain error snackbar with no retry.
                    ParentFragment?.OnBookingsTaskError();
                    return;
                } finally {
                    // Clears each field only if it still holds this run's source. A newer run's
                    // source is left alone.
                    if (bookingsTaskCancellation == _bookingsTaskCancellation)
                        _bookingsTaskCancellation = null;
                    if (gfClubsTaskCancellation == _gfClubsTaskCancellation)
                        _gfClubsTaskCancellation = null;
                    if (feePaymentsTaskCancellation == _feePaymentsTaskCancellation)
                        _feePaymentsTaskCancellation = null;
                    if (activeScorecardsTaskCancellation == _activeScorecardsTaskCancellation)
                        _activeScorecardsTaskCancellation = null;

                    // All four sources are disposed on every exit, because each was created before
                    // the try block.
                    bookingsTaskCancellation.Dispose();
                    gfClubsTaskCancellation.Dispose();
                    feePaymentsTaskCancellation.Dispose();
                    activeScorecardsTaskCancellation.Dispose();

                    // Runs on every exit path, including cancellation and errors, so the spinners
                    // are stopped even when no result is bound.
                    ParentFragment?.OnBookingsTaskCompleted();
                }

                // Reached only when all four steps succeed.
                ParentFragment?.OnBookingsTaskResult();
            }
            
            /// <summary>
            /// Refreshes only the green-fee club list. It checks only the club task, and on success
            /// it rebinds every list as the worker currently holds them.
            /// </summary>
            public async Task GetGreenFeeClubAsync() {
                if (_gfClubsTask?.IsCompleted == false)
                    return;

                var gfClubsTaskCancellation = _gfClubsTaskCancellation = new CancellationTokenSource();

                ParentFragment?.OnBookingsTaskStarting();
                try {
                    _gfClubsTask = Task.Run(() => 
                        TeeBookingService.FindUnattendedGreenFeePaymentClubs(ParentFragment._date,
                                                                             ParentFragment._selectedCoords?.Latitude,
                                                                             ParentFragment._selectedCoords?.Longitude,
                                                                             cancellationToken: gfClubsTaskCancellation.Token));
                    GreenFeeClubs = await _gfClubsTask;

                } catch (OperationCanceledException) {
                    // Task was cancelled deliberately.
                    return;
                } catch (SolsaVia.Services.UnauthorizedAccessException) {
                    SecurityManager.RequireLogin(async () => await GetGreenFeeClubAsync());
                    return;
                } catch (ServiceUnreachableException) {
                    ParentFragment?.OnBookingsTaskError(async () => await GetGreenFeeClubAsync());
                    return;
                } catch (Exception) {
                    ParentFragment?.OnBookingsTaskError();
                    return;
                } finally {
                    if (gfClubsTaskCancellation == _gfClubsTaskCancellation)
                        _gfClubsTaskCancellation = null;

                    gfClubsTaskCancellation.Dispose();

                    ParentFragment?.OnBookingsTaskCompleted();
                }

                ParentFragment?.OnBookingsTaskResult();
            }
            
            /// <summary>
            /// Has no in-flight check. Any failure shows a retry snackbar and returns the default
            /// null.
            /// </summary>
            public async Task<Scorecard> GetScorecard(int scorecardId) {
                var scorecardTaskCancellation = new CancellationTokenSource();

                Scorecard scorecard = default;
                try {
                    scorecard = await ScorecardService.GetPlayerScorecard(scorecardId, scorecardTaskCancellation.Token);
                } catch (Exception) {
                    ParentFragment?.OnGetScorecardTaskError(async () => await GetScorecard(scorecardId));
                }
                return scorecard;
            }

            /// <summary>
            /// The worker's lists are null until their step first succeeds, and only the worker
            /// sets them.
            /// </summary>
            public IList<AutoBooking> AutoBookings { get; private set; }

            public IList<Booking> Bookings { get; private set; }

            public IList<IBookingSuggestion> BookingSuggestions { get; private set; }

            public IList<ClubAvailability> GreenFeeClubs { get; private set; }

            public IList<FeePaymentReceipt> GreenFeePayments { get; private set; }

            public IList<Scorecard> ActiveScorecards { get; private set; }

            public CheckInAtClub CheckInRecord { get; private set; }

            /// <summary>
            /// A task that was never started is null and counts as not running.
            /// </summary>
            public bool IsRunning {
                get => (_bookingsTask?.IsCompleted == false) || (_gfClubsTask?.IsCompleted == false)
                    || (_feePaymentsTask?.IsCompleted == false)
                    || (_activeScorecardsTask?.IsCompleted == false);
            }

            /// <summary>
            /// The tasks stay in fields after they finish, so IsCompleted can be checked on later
            /// calls and through IsRunning.
            /// </summary>
            private Task<(IList<Booking>, IList<AutoBooking>, IList<BookingSuggestion>, IList<AutoBookingSuggestion>)> _bookingsTask;
            private CancellationTokenSource _bookingsTaskCancellation;
            private Task<IList<ClubAvailability>> _gfClubsTask;
            private Task<IList<FeePaymentReceipt>> _feePaymentsTask;
            private CancellationTokenSource _gfClubsTaskCancellation;
            private CancellationTokenSource _feePaymentsTaskCancellation;
            private Task<(IList<Scorecard>, CheckInAtClub)> _activeScorecardsTask;
            private CancellationTokenSource _activeScorecardsTaskCancellation;

            /// <summary>
            /// Hides the base property with a typed cast. It is null when the worker is not
            /// attached to a BookingsFragment, which is why every call through it uses "?.".
            /// </summary>
            private BookingsFragment ParentFragment => base.ParentFragment as BookingsFragment;
            
            /// <summary>
            /// The services are set from outside through these public setters and are used when
            /// each step starts.
            /// </summary>
            public ITeeBookingService TeeBookingService { get; set; }

            public IScorecardService ScorecardService { get; set; }
        }

        /// <summary>
        /// If fine-location permission is missing, a rationale snackbar or a direct request is
        /// shown. If permission is already granted, the client connects, and OnConnected fills in
        /// the location.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState) {
            base.OnActivityCreated(savedInstanceState);
            Activity.SetTitle(Resource.String.bookingPageTitle);

            // Check to see if have location permissions
            if (ContextCompat.CheckSelfPermission(Context, Manifest.Permission.AccessFineLocation) != Permission.Granted) {
                // Should we show an explanation?
                if (ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation)) {
                    // Show an Android Material Snackbar with the rationale
                    _locationRationaleSnackbar = Snackbar.Make(View, Resource.String.locationPermissionRationale, Snackbar.LengthIndefinite)
                                                         .SetAction(Android.Resource.String.Ok, (View view) =>
                                                          {
                                                              // An indefinite snackbar stays on screen until OK is
                                                              // tapped, and only then is the permission requested.
                                                              // The answer arrives in OnRequestPermissionsResult
                                                              // under LocationPermissionRequest.
                                                              RequestPermissions(new string[] { Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
                                                          })
                                                         .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));
                    _locationRationaleSnackbar.Show();
                } else {
                    // No explanation needed, we can request the permission.
                    RequestPermissions(new string[] { Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
                }

            } else {
                // We already have the permission
                _googleApiClient.Connect();
            }

        }

        /// <summary>
        /// Each branch needs both its request code and an OK result, and cancelled or failed
        /// results are ignored. A check-in result also closes the announcement dialog if it still
        /// shows. A resolution result shows the progress bar and reconnects.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == BookingUpdateRequest && resultCode == (int)Result.Ok)
                OnBookingUpdateResult(data);

            if (requestCode == CheckInRequest && resultCode == (int)Result.Ok) {
                if (_announcementDialog != null && _announcementDialog.ShowsDialog)
                    _announcementDialog.Dismiss();
                OnBookingUpdateResult(data);
            }

            if (requestCode == GoogleApiResolutionRequest && resultCode == (int)Result.Ok) {
                SetProgressBarVisibility(true);
                _googleApiClient.Connect();
            }

            if (requestCode == CreateScorecardRequest && resultCode == (int)Result.Ok) {
                OnBookingUpdateResult(data);
            }
        }

        public override void OnAttach(Activity activity) {
            base.OnAttach(activity);
            _isFirstRun = true;
        }

        /// <summary>
        /// The date is fixed in UTC when the fragment is created. Both green-fee payments and the
        /// club search use it.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            // Create location helpers
            _geocoder = new Geocoder(Context, Locale.Default);
            // The fragment registers itself for callbacks here, at creation. The client connects
            // only in OnActivityCreated, after a permission grant or after a resolution.
            _googleApiClient = new GoogleApiClient.Builder(Context)
                                    .AddApi(LocationServices.API)
                                    .AddApi(PlacesClass.GEO_DATA_API)
                                    .AddConnectionCallbacks(this)
                                    .AddOnConnectionFailedListener(this)
                                    .Build();

            _date = DateTime.UtcNow;

            // If we already have a worker fragment instance retrieve it, otherwise add it.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            // After a re-creation, the retained worker is found by its tag and reused. A new one
            // is added only the first time.
            if (_workerFragment == null) {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction()
                    .Add(_workerFragment, WorkerTag)
                    .Commit();
            }

            // When a broadcast with a message arrives while this fragment is not visible, the
            // message is copied into the host activity's intent. OnStart shows it and removes it
            // later.
            _navigationReceiver = new SimpleBroadcastReceiver(intent => {
                if (!IsVisible && intent.HasExtra("solsavia.message"))
                    Activity.Intent.PutExtra("solsavia.message", intent.GetIntExtra("solsavia.message", 0));
            });
            // Registered in OnCreate and unregistered in OnDestroy, so the receiver lives exactly
            // as long as the fragment.
            LocalBroadcastManager.GetInstance(Context).RegisterReceiver(_navigationReceiver, new IntentFilter("solsavia.navigateToBookings"));
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            var view = inflater.Inflate(Resource.Layout.fragment_bookings, container, false);

            _bookingRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.bookingRecycler);
            _bookingRecyclerView.AddItemDecoration(new SkippingLastDividerItemDecoration(Context, (int)Orientation.Vertical));
            _bookingRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            _createBookingButton = view.FindViewById<FloatingActionButton>(Resource.Id.createBookingButton);
            _createBookingButton.Click += OnCreateBookingButtonClick;

            _noDataText = view.FindViewById<TextView>(Resource.Id.bookingNoDataText);

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);

            _swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
            _swipeRefreshLayout.SetColorSchemeColors(Resources.GetIntArray(Resource.Array.progressBarColours));
            // If a load is already running, GetBookingsAsync returns without a callback. The
            // spinner then keeps turning until the running load reaches OnBookingsTaskCompleted.
            _swipeRefreshLayout.Refresh += async (sender, e) => await _workerFragment.GetBookingsAsync();

            // Return with existing saved instance state
            if (savedInstanceState != null) {
                // Restores the progress state saved in OnSaveInstanceState. The progress bar's
                // current visibility is the fallback when the key is absent.
                var progressVisibility = (ViewStates)savedInstanceState.GetInt(ProgressBarVisibilityKey,
                                                                               (int)_progressBar.Visibility);
                _swipeRefreshLayout.Refreshing = savedInstanceState.GetBoolean(SwipeRefreshingKey, false);
                SetProgressBarVisibility(progressVisibility == ViewStates.Visible);
            }
            return view;
        }

        public override void OnDestroy() {
            base.OnDestroy();
            LocalBroadcastManager.GetInstance(Context).UnregisterReceiver(_navigationReceiver);
        }

        public override void OnDestroyView() {
            base.OnDestroyView();
            // Dismissed here because the snackbar is anchored to the view being destroyed.
            _errorSnackbar?.Dismiss();
        }

        /// <summary>
        /// Hiding closes any error snackbar. Showing again restores the title and reloads, and the
        /// reload is skipped if one is still running.
        /// </summary>
        public async override void OnHiddenChanged(bool hidden) {
            base.OnHiddenChanged(hidden);
            if (hidden) {
                _errorSnackbar?.Dismiss();
            } else {
                Activity.SetTitle(Resource.String.bookingPageTitle);
                await _workerFragment.GetBookingsAsync();
            }
        }

        /// <summary>
        /// An empty result, as when the request is interrupted, counts as a denial. On denial,
        /// OnBookingsTaskResult runs first so the adapter exists and SetLocation can pass it the
        /// "unknown" subtitle. Then the data loads without coordinates.
        /// </summary>
        public async override void OnRequestPermissionsResult(int requestCode, string[] permissions,
                                                              [GeneratedEnum] Permission[] grantResults) {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            switch (requestCode) {
                case LocationPermissionRequest:
                    if (grantResults?.Length > 0 && grantResults[0] == Permission.Granted) {
                        SetProgressBarVisibility(true);
                        // Permission accepted, connect google api client
                        _googleApiClient.Connect();
                    } else {
                        // If permission denied, pull bookings
                        OnBookingsTaskResult();
                        SetLocation(GetString(Resource.String.bookingPageHeaderSubtitleLocationUnknown));
                        await _workerFragment.GetBookingsAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// Saves the loading state that OnCreateView restores after a re-creation.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);

            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            outState.PutBoolean(SwipeRefreshingKey, _swipeRefreshLayout.Refreshing);
        }

        /// <summary>
        /// A message left in the activity intent by the navigation receiver is shown once and then
        /// removed. If the list already has rows, nothing else happens. Otherwise the coordinates
        /// are refreshed if the client is connected. Bound data held by a retained worker is used
        /// again without a network call, and a load starts only when the data is missing and
        /// nothing is running.
        /// </summary>
        public async override void OnStart() {
            base.OnStart();
            if (Activity.Intent.HasExtra("solsavia.message")) {
                OnBookingUpdateResult(Activity.Intent);
                Activity.Intent.RemoveExtra("solsavia.message");
            }

            if (_bookingRecyclerView.GetAdapter()?.ItemCount > 0)
                return;

            // Initialise UI
            var lastLocation = _googleApiClient.IsConnected ? LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient) : null;
            _selectedCoords = (lastLocation == null) ? null : new LatLng(lastLocation.Latitude, lastLocation.Longitude);
            // _currentLocation holds the last geocoded locality and is null until a lookup
            // succeeds.
            SetLocation(_currentLocation);

            if (_workerFragment.Bookings != null && _workerFragment?.GreenFeeClubs != null) {
                OnBookingsTaskResult();
            } else if (!_workerFragment.IsRunning)
                await _workerFragment.GetBookingsAsync();                       
        }

        /// <summary>
        /// The reference is cleared so that OnResume can build a new dialog next time.
        /// </summary>
        public override void OnPause() {
            base.OnPause();
            if (_announcementDialog?.ShowsDialog == true) {
                _announcementDialog.Dismiss();
                _announcementDialog = null;
            }
        }

        /// <summary>
        /// Detaches this fragment from the client and disconnects it while the fragment is stopped.
        /// </summary>
        public override void OnStop() {
            base.OnStop();
            try {
                _googleApiClient.UnregisterConnectionCallbacks(this);
                _googleApiClient.UnregisterConnectionFailedListener(this);
                _googleApiClient.Disconnect();
            } catch (Exception) {
                // Some known bugs in the google client library causes exceptions being thrown on unregister.
            }
        }

        /// <summary>
        /// Runs only while SecurityManager reports an announcement to show, and returns if the
        /// dialog is already added or visible. When the host activity reports saved instance state,
        /// the dialog is given to the worker under its tag instead of being shown at once.
        /// </summary>
        public override void OnResume() {
            base.OnResume();
            if (SecurityManager.ShowAnnouncement()) {
                if (_announcementDialog?.IsAdded == true || _announcementDialog?.IsVisible == true)
                    return;
                var activity = (BaseActivity)Activity;
                _announcementDialog = new AnnouncementDialogFragment();
                _announcementDialog.SetHandler(HandleDialogResult);
                if (activity.HasSavedInstanceState)
                    _workerFragment.SetPendingDialog(_announcementDialog, CheckInAnnouncementDialog);
                else
                    _announcementDialog.Show(FragmentManager, CheckInAnnouncementDialog);
            }
        }

        /// <summary>
        /// The announcement is marked as viewed whichever button was chosen, and the dialog closes
        /// after any navigation starts.
        /// </summary>
        private void HandleDialogResult(bool viewCheckIn) {
            SecurityManager.ViewedAnnouncement();
            if (viewCheckIn)
                NavigateToCheckInScreen();
            _announcementDialog.Dismiss();
        }

        /// <summary>
        /// An OK result under CheckInRequest closes the announcement dialog if it still shows, then
        /// shows the message and reloads.
        /// </summary>
        private void NavigateToCheckInScreen() {
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("ContentFragment", typeof(CheckInFragment).FullName);
            StartActivityForResult(intent, CheckInRequest);
        }

        /// <summary>
        /// Request codes must be distinct so that OnActivityResult and OnRequestPermissionsResult
        /// can tell the callers apart.
        /// </summary>
        private const int BookingUpdateRequest = 1;
        private const int GoogleApiResolutionRequest = 2;
        private const int LocationPermissionRequest = 3;
        private const int GreenFeePaymentRequest = 4;
        private const int CheckInRequest = 5;
        private const int RoundSetupRequest = 6;
        private const int CreateScorecardRequest = 7;

        /// <summary>
        /// Bundle keys and fragment tags. WorkerTag must stay the same between instances, or a
        /// re-created fragment would not find its retained worker.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const string SwipeRefreshingKey = "solsavia.swipeRefreshing";
        private const string CheckInAnnouncementDialog = "solsavia.checkInAnnouncementDialog";
        private const string WorkerTag = "WorkerFragment";

        private RecyclerView _bookingRecyclerView;
        private FloatingActionButton _createBookingButton;
        private Snackbar _errorSnackbar;
        private SimpleBroadcastReceiver _navigationReceiver;
        private TextView _noDataText;
        private ProgressBar _progressBar;
        private SwipeRefreshLayout _swipeRefreshLayout;
        private WorkerFragment _workerFragment;

        /// <summary>
        /// Null whenever no position is known. The worker then searches green-fee clubs with no
        /// coordinates.
        /// </summary>
        private LatLng _selectedCoords;
        private DateTime _date;
        private Geocoder _geocoder;
        private GoogleApiClient _googleApiClient;
        private Snackbar _locationRationaleSnackbar;
        /// <summary>
        /// _selectedLocation is the subtitle currently shown, which can be the "unknown" text.
        /// _currentLocation is only the last geocoded locality.
        /// </summary>
        private string _selectedLocation, _currentLocation;
        private AnnouncementDialogFragment _announcementDialog;
        private bool _isFirstRun;
    }
}
