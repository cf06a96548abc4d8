/*
 * Shows the bookable tee timeslots of one club for one day on Android, with day and filter
 * controls, and leads on to booking, member or guest, or to auto-booking. The query runs in a
 * retained child WorkerFragment, so a running task and its results live on when the activity is
 * recreated. The worker reads the parent's club, course, date and filter positions when each query
 * starts. It then calls back into the parent in a fixed order: OnTimeslotsTaskStarting, then
 * OnTimeslotsTaskCompleted from its finally block, then OnTimeslotsTaskResult on success or one of
 * the OnTimeslotsTaskError overloads on failure. OnStart draws whatever the worker already holds
 * and starts a query only if it holds nothing and none is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Transitions;
using SolsaVia.Core.Entities;
using SolsaVia.Security;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.UI.Adapters;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class TimeslotsFragment : BaseFragment
    {
        /// <summary>
        /// Bundle keys for saved state; DateKey is also the name of the intent extra that carries
        /// the starting day.
        /// </summary>
        private const string DateKey = "solsavia.date";
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const string SwipeRefreshingKey = "solsavia.swipeRefreshing";
        private const string TimeslotFiltersKey = "solsavia.timeslotFilters";
        private const string TimeslotAlertDialog = "solsavia.timeslotAlertDialog";
        /// <summary>
        /// Tag used to find the worker again in ChildFragmentManager after recreation.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        private Button _autoBookingButton;
        private Club _club;
        private int? _courseId;
        /// <summary>
        /// Cleared during a swipe refresh so the swipe spinner is the only loading indicator;
        /// OnTimeslotsTaskCompleted sets it back to true.
        /// </summary>
        private bool _canShowProgressBar = true;
        private DateTime _date;
        private Snackbar _errorSnackbar;
        private bool _isMember;
        /// <summary>
        /// Selected filter resource ids by position: non-members use player count at 0, special or
        /// regular at 1, nine or eighteen holes at 2; members start with a single entry read by
        /// FilterFriendsOnly.
        /// </summary>
        private IList<int> _filters;
        private TextView _noDataText;
        private ProgressBar _progressBar;
        private AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout _swipeRefreshLayout;
        private RecyclerView _timeslotRecyclerView;
        private WorkerFragment _workerFragment;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Get arguments from intent.

            string clubSerialized = Activity.Intent.GetStringExtra("solsavia.club");
            if (!string.IsNullOrEmpty(clubSerialized))
            {
                _club = JsonConvert.DeserializeObject<Club>(clubSerialized);
            }

            // A missing extra yields 0, which is turned into null further down so the query is not
            // limited to one course.
            _courseId = Activity.Intent.GetIntExtra("solsavia.courseId", 0);

            // The saved day wins over the intent, so a day picked in the adapter survives
            // recreation; a missing value gives zero ticks, that is DateTime.MinValue.
            _date = savedInstanceState == null
                ? new DateTime(Activity.Intent.GetLongExtra(DateKey, 0L))
                : new DateTime(savedInstanceState.GetLong(DateKey, 0L));

            _isMember = Activity.Intent.GetBooleanExtra("solsavia.isMember", false);

            // OnCreate runs first and may already have restored the filters from saved state, so
            // the intent defaults apply only on a fresh start.
            if (_filters == null)
            {
                if (_isMember)
                {
                    _filters = new[] { Resource.Id.MemberFilterGroup };
                }
                else
                {
                    bool isNineHole = Activity.Intent.GetBooleanExtra("solsavia.isNineHole", false);
                    bool isSpecial = Activity.Intent.GetBooleanExtra("solsavia.isSpecial", false);

                    // A fixed three-slot array; OnTimeslotAdapterFilterChanged overwrites slots in
                    // place by index and never adds any.
                    _filters = new[]
                    {
                        Resource.Id.FourPlayerFilter,
                        isSpecial ? Resource.Id.SpecialFilter : Resource.Id.RegularFilter,
                        isNineHole ? Resource.Id.NineHolesFilter : Resource.Id.EighteenHolesFilter
                    };
                }
            }

            if (_courseId == 0)
            {
                _courseId = null;
            }

            // The title becomes null when no club was passed; OnStart then shows the error dialog.
            Activity.Title = _club?.Name;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // If we are on Android 5.0+, use slide transitions.

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                EnterTransition = new Slide((int)GravityFlags.End);
                ExitTransition = new Slide((int)GravityFlags.Start);
            }

            // Attempt to get the retained worker fragment if it exists.

            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            // If there is no retained worker fragment, create a new one and add it.

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                ChildFragmentManager
                    .BeginTransaction()
                    .Add(_workerFragment, WorkerTag)
                    .Commit();
            }

            // Get saved filter state.

            if (savedInstanceState != null)
            {
                // Overrides the intent defaults that OnActivityCreated would otherwise apply,
                // because _filters is no longer null.
                _filters = savedInstanceState.GetIntArray(TimeslotFiltersKey);
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_booking_timeslot, container, false);

            // Get controls.

            _autoBookingButton = view.FindViewById<Button>(Resource.Id.autoBookingButton);
            _autoBookingButton.Click += OnAutoBookingButtonClick;

            _noDataText = view.FindViewById<TextView>(Resource.Id.noDataText);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);

            _swipeRefreshLayout = view.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
            _swipeRefreshLayout.SetColorSchemeColors(Resources.GetIntArray(Resource.Array.swipeRefreshColors));
            _swipeRefreshLayout.Refresh += OnSwipeRefresh;

            _timeslotRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.timeslotRecyclerView);
            _timeslotRecyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
            _timeslotRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            // If the activity has a saved state, restore it.

            if (savedInstanceState != null)
            {
                // Restores the swipe spinner if a refresh was in progress when state was saved.
                _swipeRefreshLayout.Refreshing = savedInstanceState.GetBoolean(SwipeRefreshingKey, false);

                // Falls back to the current visibility when the key is missing.
                var progressBarVisibility = (ViewStates)savedInstanceState.GetInt(
                    ProgressBarVisibilityKey, (int)_progressBar.Visibility);

                // Goes through the helper rather than setting Visibility directly, so the list,
                // button and no-data text match the progress bar.
                SetProgressBarVisibility(progressBarVisibility == ViewStates.Visible);
            }

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Dismissed here so a snackbar tied to the old view does not remain on screen after
            // that view is gone.
            _errorSnackbar?.Dismiss();
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            outState.PutLong(DateKey, _date.Ticks);
            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            outState.PutBoolean(SwipeRefreshingKey, _swipeRefreshLayout.Refreshing);
            // The bundle stores int[], so the list is copied to an array.
            outState.PutIntArray(TimeslotFiltersKey, _filters.ToArray());
        }

        public override async void OnStart()
        {
            base.OnStart();

            // Without a club nothing can be queried, so an error dialog is shown instead, and
            // confirming it leaves the screen through back navigation.
            if (_club == null)
            {
                var activity = (BaseActivity)Activity;

                var fragment = AlertDialogFragment
                    .Create("Error loading timeslots.")
                    .SetPositiveButton(Android.Resource.String.Ok)
                    .SetHandler((sender, e) => Activity.OnBackPressed());

                // We only need to save the fragment as pending, as sub-activities may
                // add/replace fragments, falsely indicating that the activity is already restored.

                if (activity.HasSavedInstanceState)
                {
                    _workerFragment.SetPendingDialog(fragment, TimeslotAlertDialog);
                }
                else
                {
                    fragment.Show(FragmentManager, TimeslotAlertDialog);
                }
                return;
            }

            // Draws any results the retained worker already has, for example after a rotation,
            // before deciding whether to query.
            OnTimeslotsTaskResult();

            // A worker that is still running keeps its query, so recreation mid-query starts no
            // second request; an empty result list does cause a new query on each start.
            if ((_workerFragment.Timeslots?.Count ?? 0) == 0 && _workerFragment.IsRunning == false)
            {
                await _workerFragment.FindTimeslotsAsync();
            }
        }

        #region Event Handlers

        /// <summary>
        /// Hands the club and the currently shown day to the auto-booking screen through the
        /// activity intent.
        /// </summary>
        private void OnAutoBookingButtonClick(object sender, EventArgs e)
        {
            var autoBooking = new AutoBooking
            {
                Club = _club,
                StartDate = _date
            };

            Activity.Intent.PutExtra("solsavia.autoBooking", JsonConvert.SerializeObject(autoBooking));
            ((SecondaryActivity)Activity).ReplaceFragment(new AutoBookingFragment());
        }

        private async void OnSwipeRefresh(object sender, EventArgs e)
        {
            // A query is already underway, so the spinner is stopped and that query is left to
            // finish.
            if (_workerFragment.IsRunning)
            {
                _swipeRefreshLayout.Refreshing = false;
                return;
            }

            // Turns off the progress bar for this query; the swipe spinner shows progress instead.
            _canShowProgressBar = false;
            _workerFragment.CancelIfRunning();
            await _workerFragment.FindTimeslotsAsync();
        }

        private async void OnTimeslotAdapterDayChanged(object sender, DayAdapter.DayChangedEventArgs e)
        {
            // Stored before the query starts because the worker reads _date when the task runs.
            _date = e.Date;
            // Cancelling first lets FindTimeslotsAsync pass its guard and replace the running
            // query with one for the new day.
            _workerFragment.CancelIfRunning();
            await _workerFragment.FindTimeslotsAsync();
        }

        private async void OnTimeslotAdapterFilterChanged(object sender, TimeslotAdapter.FilterChangedEventArgs e)
        {
            // e.Index is the filter position (see _filters), and the query reads the new id from
            // that slot.
            _filters[e.Index] = e.FilterId;
            _workerFragment.CancelIfRunning();
            await _workerFragment.FindTimeslotsAsync();
        }

        private void OnTimeslotAdapterItemClicked(object sender, TimeslotAdapter.ItemClickedEventArgs e)
        {
            // Copies the tapped timeslot's details into a booking that is passed to the next
            // screen as a JSON intent extra.
            var booking = new Booking
            {
                ClubId = _club.Id,
                Entries = e.Item.Entries,
                Date = e.Item.Time,
                IsAffiliatedMembersOnly = e.Item.IsAffiliatedMembersOnly,
                IsNineHole = e.Item.IsNineHole,
                MaxPlayerCount = e.Item.MaxPlayerCount,
                StartTee = e.Item.StartTee,
                TimeslotId = e.Item.Id
            };

            Activity.Intent.PutExtra("solsavia.booking", JsonConvert.SerializeObject(booking));

            var activity = (SecondaryActivity)Activity;

            // If the user is not authenticated, make a booking with a guest fragment; if the user
            // is authenticated, make a booking with a member fragment.

            BaseFragment nextFragment = SecurityManager.User.Identity.IsAuthenticated
                ? new MemberBookingFragment()
                : (BaseFragment)new GuestBookingFragment();

            activity.ReplaceFragment(nextFragment);
        }

        #endregion

        #region Worker Event Handlers

        /// <summary>
        /// Runs from the worker's finally block after success, cancellation or failure. When a
        /// newer query has replaced the task, IsRunning is true and the loading state stays up for
        /// that query.
        /// </summary>
        private void OnTimeslotsTaskCompleted()
        {
            if (IsAdded == false || IsDetached || _workerFragment.IsRunning)
            {
                return;
            }

            if (_canShowProgressBar)
            {
                SetProgressBarVisibility(false);
            }

            if (_swipeRefreshLayout.Refreshing)
            {
                _swipeRefreshLayout.Refreshing = false;
            }

            // The next query shows the progress bar again unless another swipe clears this.
            _canShowProgressBar = true;
        }

        /// <summary>
        /// Fallback for unexpected failures: a short message with no retry.
        /// </summary>
        private void OnTimeslotsTaskError()
        {
            if (IsAdded == false || IsDetached || IsHidden)
            {
                return;
            }

            _errorSnackbar = Snackbar.Make(View, Resource.String.timeslots_internal_error, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Used when the service cannot be reached; the long snackbar's try-again action runs the
        /// callback, which repeats the query.
        /// </summary>
        private void OnTimeslotsTaskError(Action callback)
        {
            if (IsAdded == false || IsDetached || IsHidden)
            {
                return;
            }

            // The message depends on whether the activity reports a connection.
            int message = ((BaseActivity)Activity).IsConnected
                ? Resource.String.timeslots_no_connection
                : Resource.String.timeslots_no_data_connection;

            _errorSnackbar = Snackbar
                .Make(View, message, Snackbar.LengthLong)
                .SetAction(Resource.String.try_again, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.dark_amber));

            _errorSnackbar.Show();
        }

        private void OnTimeslotsTaskResult()
        {
            if (IsAdded == false || IsDetached)
            {
                return;
            }

            // The adapter is created once and wired to the day, filter and item events; later
            // calls only replace its rows.
            if (!(_timeslotRecyclerView.GetAdapter() is TimeslotAdapter adapter))
            {
                // The adapter starts from the current day and filters; later changes come back
                // through its events.
                adapter = new TimeslotAdapter(_isMember, _date, _filters);
                adapter.DayChanged += OnTimeslotAdapterDayChanged;
                adapter.FilterChanged += OnTimeslotAdapterFilterChanged;
                adapter.ItemClicked += OnTimeslotAdapterItemClicked;

                _timeslotRecyclerView.SetAdapter(adapter);
            }

            // While the progress bar is visible, no rows are shown. After a rotation during a
            // query, stale results stay hidden until the query completes.
            adapter.SetTimeslots(_progressBar.Visibility == ViewStates.Visible ? null : _workerFragment.Timeslots);

            // With no timeslots, the no-data text is shown, and the auto-booking button too if the
            // last query allowed it.
            if ((_workerFragment.Timeslots?.Count ?? 0) == 0)
            {
                _autoBookingButton.Visibility =
                    _workerFragment.IsAutoBookingAvailable ? ViewStates.Visible : ViewStates.Gone;

                _noDataText.Text = GetString(Resource.String.timeslots_no_data);
                _noDataText.Visibility = ViewStates.Visible;
            }
            else
            {
                _autoBookingButton.Visibility = _noDataText.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Called by the worker just before each query starts.
        /// </summary>
        private void OnTimeslotsTaskStarting()
        {
            if (_canShowProgressBar)
            {
                SetProgressBarVisibility(true);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Showing the bar clears the list and hides the button and no-data text. Hiding it brings
        /// them back according to the worker's last results.
        /// </summary>
        private void SetProgressBarVisibility(bool visible)
        {
            if (visible)
            {
                (_timeslotRecyclerView.GetAdapter() as TimeslotAdapter)?.SetTimeslots(null);

                _autoBookingButton.Visibility = _noDataText.Visibility = ViewStates.Gone;
            }
            else
            {
                _autoBookingButton.Visibility =
                    _workerFragment.IsAutoBookingAvailable ? ViewStates.Visible : ViewStates.Gone;

                _noDataText.Visibility =
                    (_workerFragment.Timeslots?.Count ?? 0) == 0 ? ViewStates.Visible : ViewStates.Gone;
            }

            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        #endregion

        #region Worker

        /// <summary>
        /// Child fragment that has no layout and holds the running query, its cancellation source
        /// and the last results, so they outlast the activity.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            public bool IsAutoBookingAvailable { get; private set; }
            /// <summary>
            /// False when no query has started yet, because a null task makes the comparison null
            /// == false, which is false.
            /// </summary>
            public bool IsRunning => _timeslotsTask?.IsCompleted == false;

            /// <summary>
            /// Hides the base property with a typed version; it is null when the worker has no
            /// parent or its parent is of another type.
            /// </summary>
            private TimeslotsFragment ParentFragment => base.ParentFragment as TimeslotsFragment;

            /// <summary>
            /// The result pairs the timeslot list with whether auto-booking is available.
            /// </summary>
            private Task<(IList<Timeslot>, bool)> _timeslotsTask;
            private CancellationTokenSource _timeslotsTaskCancellation;
            public IList<Timeslot> Timeslots { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                // Keeps this instance, with its task and results, alive when the activity is
                // recreated.
                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();
                // Stops any running query when the worker itself is destroyed.
                _timeslotsTaskCancellation?.Cancel();
            }

            public void CancelIfRunning()
            {
                _timeslotsTaskCancellation?.Cancel();
            }

            public async Task FindTimeslotsAsync()
            {
                // Starts a query when none is running, or when the running one has been cancelled
                // or its source already cleared. A running query whose source is not cancelled
                // gives false on both sides, so the call does nothing.
                if (!IsRunning || _timeslotsTaskCancellation?.IsCancellationRequested != false)
                {
                    // The local copy lets this call's finally block and token refer to its own
                    // source even after a newer call replaces the field.
                    var timeslotsTaskCancellation = _timeslotsTaskCancellation = new CancellationTokenSource();

                    ParentFragment.OnTimeslotsTaskStarting();

                    try
                    {
                        // The member query filters on friends only; the other query filters on
                        // players, specials and holes. The parent's fields are read when the task
                        // runs on the thread pool.
                        _timeslotsTask = Task.Run(() => ParentFragment._isMember
                            ? TeeBookingService.FindTimeslotsAsync(
                                ParentFragment._club.Id,
                                ParentFragment._courseId,
                                ParentFragment._date,
                                ParentFragment.FilterFriendsOnly,
                                timeslotsTaskCancellation.Token)
                            : TeeBookingService.FindTimeslotsAsync(
                                ParentFragment._club.Id,
                                ParentFragment._courseId,
                                ParentFragment._date,
                                ParentFragment.FilterPlayerCount,
                                ParentFragment.FilterSpecialsOnly,
                                ParentFragment.FilterNineHolesOnly,
                                timeslotsTaskCancellation.Token));

                        (IList<Timeslot> timeslots, bool isAutoBookingAvailable) = await _timeslotsTask;

                        // Results change only on success, so a cancelled or failed query leaves
                        // the previous list and flag in place.
                        Timeslots = timeslots;
                        IsAutoBookingAvailable = isAutoBookingAvailable;
                    }
                    catch (OperationCanceledException)
                    {
                        // The finally block still runs; no result callback is made, since a newer
                        // query, if any, delivers its own.
                        return;
                    }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
                    {
                        // Asks for a login and repeats the whole query after it.
                        SecurityManager.RequireLogin(async () => await FindTimeslotsAsync());
                        return;
                    }
                    catch (ServiceUnreachableException)
                    {
                        // The error snackbar gets a retry action that reruns this method.
                        ParentFragment?.OnTimeslotsTaskError(async () => await FindTimeslotsAsync());
                        return;
                    }
                    catch (Exception)
                    {
                        // Any other failure only shows the generic message.
                        ParentFragment?.OnTimeslotsTaskError();
                        return;
                    }
                    finally
                    {
                        // Clears the field only if it still holds this call's source; a newer
                        // query may have put its own there.
                        if (timeslotsTaskCancellation == _timeslotsTaskCancellation)
                        {
                            _timeslotsTaskCancellation = null;
                        }

                        timeslotsTaskCancellation.Dispose();

                        // Runs on every path, so the loading indicators are always reset unless a
                        // newer query is running.
                        ParentFragment?.OnTimeslotsTaskCompleted();
                    }

                    // Reached only on success, because every catch returns first.
                    ParentFragment?.OnTimeslotsTaskResult();
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null means all players (AllFilter), true means friends only (FriendsFilter), and any
        /// other id gives false. An empty list gives 0 through FirstOrDefault.
        /// </summary>
        private bool? FilterFriendsOnly
        {
            get
            {
                int selectedId = _filters.FirstOrDefault();
                return selectedId == Resource.Id.AllFilter ? (bool?)null : selectedId == Resource.Id.FriendsFilter;
            }
        }

        private bool FilterNineHolesOnly
        {
            get
            {
                // Reads the last position; a null list counts as eighteen holes.
                int selectedId = _filters?.Last() ?? Resource.Id.EighteenHolesFilter;
                return selectedId == Resource.Id.NineHolesFilter;
            }
        }

        private int FilterPlayerCount
        {
            get
            {
                // First throws on an empty list, and an unknown id gives 0.
                switch (_filters.First())
                {
                    case Resource.Id.OnePlayerFilter: return 1;
                    case Resource.Id.TwoPlayerFilter: return 2;
                    case Resource.Id.ThreePlayerFilter: return 3;
                    case Resource.Id.FourPlayerFilter: return 4;
                    default: return 0;
                }
            }
        }

        private bool FilterSpecialsOnly
        {
            get
            {
                // Position 1 holds the special or regular choice; a null list counts as regular.
                int selectedId = _filters?[1] ?? Resource.Id.RegularFilter;
                return selectedId == Resource.Id.SpecialFilter;
            }
        }

        #endregion
    }
}
