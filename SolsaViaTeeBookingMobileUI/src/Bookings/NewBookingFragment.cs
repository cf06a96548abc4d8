/*
 * Lets a member pick one of their clubs, shows a calendar of bookable dates and a list of
 * suggested dates for that club, and opens the auto booking or timeslot screen when a date is
 * tapped. A retained child WorkerFragment holds the club names, the selected club and the fetched
 * dates. Its GetBookingDatesAsync call reports back through the parent's
 * OnBookingDatesTaskStarting, Error, Completed and Result methods, in that order. OnStart attaches
 * adapters and either starts a fetch or shows dates the worker already holds. Progress bar
 * visibility is saved in the instance state bundle and restored when the view is recreated.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.Transitions;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.UI.Adapters;
using SolsaVia.TeeBooking.Mobile.Utils;
using Google.Android.Material.Snackbar;
using Macaron.Widgets;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class NewBookingFragment : BaseFragment
    {
        #region Private variables

        /// <summary>
        /// Bundle key for the progress bar's ViewStates value, stored as an int in
        /// OnSaveInstanceState and read back in OnCreateView.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        /// <summary>
        /// Tag used to look up the existing worker in ChildFragmentManager, so a recreated parent
        /// reuses it instead of adding a second one.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        View _autoBookingLegendDot;
        View _bookingLegendDot;
        Group _calendarGroup;
        RecyclerView _calendarRecyclerView;
        RecyclerView _clubRecyclerView;
        Snackbar _errorSnackbar;
        /// <summary>
        /// Lets OnStart's adapter setup and loading run once per view rather than on every start.
        /// It starts true and is set back to true in OnDestroyView.
        /// </summary>
        bool _isUpdateRequired = true;
        ProgressBar _progressBar;
        Group _suggestedDateGroup;
        RecyclerView _suggestedDateRecyclerView;
        WorkerFragment _workerFragment;

        #endregion

        #region Fragment lifecycle methods

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Set Title
            // If we are visible in a viewpager in another activity we need to set the title.
            Activity.SetTitle(Resource.String.title_book);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Transitions
            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                // Slide transitions are applied only on Lollipop and later; older versions keep
                // the default.
                EnterTransition = new Slide((int)GravityFlags.End);
                ExitTransition = new Slide((int)GravityFlags.Start);
            }

            // Worker Fragment
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            // No worker exists yet on first creation, so one is added with no view. Commit
            // schedules the transaction rather than running it at once.
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                ChildFragmentManager
                    .BeginTransaction()
                    .Add(_workerFragment, WorkerTag)
                    .Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_new_booking, container, false);

            var autoBookingDot = view.FindViewById(Resource.Id.auto_booking_dot);
            // The background is wrapped so the tint applies across API levels, and the wrapped
            // drawable is assigned back so the tint is what gets drawn.
            var autoBookingDrawable = DrawableCompat.Wrap(autoBookingDot.Background);
            DrawableCompat.SetTint(autoBookingDrawable, ContextCompat.GetColor(Context, Resource.Color.solsavia_booking_auto));
            autoBookingDot.Background = autoBookingDrawable;
            _autoBookingLegendDot = autoBookingDot;

            var bookingDot = view.FindViewById(Resource.Id.booking_dot);
            var bookingDotDrawable = DrawableCompat.Wrap(bookingDot.Background);
            DrawableCompat.SetTint(bookingDotDrawable, ContextCompat.GetColor(Context, Resource.Color.solsavia_booking_available));
            bookingDot.Background = bookingDotDrawable;
            _bookingLegendDot = bookingDot;

            // Calendar
            _calendarGroup = view.FindViewById<Group>(Resource.Id.calendar_group);
            _calendarRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.calendar);
            // Nested scrolling is turned off for each list, so the lists do not take part in
            // nested scrolling with the enclosing layout.
            _calendarRecyclerView.NestedScrollingEnabled = false;
            // The calendar is laid out as a grid of seven columns.
            _calendarRecyclerView.SetLayoutManager(new GridLayoutManager(Context, 7));

            // Clubs
            _clubRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.club);
            _clubRecyclerView.NestedScrollingEnabled = false;
            _clubRecyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
            _clubRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            // Progress Bar
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);

            // Suggested Dates
            _suggestedDateGroup = view.FindViewById<Group>(Resource.Id.suggested_date_container);
            _suggestedDateRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.suggested_date);
            _suggestedDateRecyclerView.NestedScrollingEnabled = false;
            _suggestedDateRecyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
            _suggestedDateRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            // The saved visibility is restored through SetProgressBarVisibility, which also
            // switches the calendar and suggested date groups. When the key is missing, the
            // current visibility is used as the default.
            if (savedInstanceState != null)
            {
                var progressBarVisibility = (ViewStates)savedInstanceState.GetInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
                SetProgressBarVisibility(progressBarVisibility == ViewStates.Visible);
            }

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // The snackbar is made on this fragment's View, so it is dismissed along with the
            // view. Resetting the flag makes the next OnStart rebuild the adapters for the new
            // view.
            _errorSnackbar?.Dismiss();
            _isUpdateRequired = true;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            if (_progressBar != null)
            {
                outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            }
        }

        public override async void OnStart()
        {
            base.OnStart();

            // Bail out if an update is not required.
            if (!_isUpdateRequired)
            {
                return;
            }
            // The flag is cleared before any await, so a second OnStart while a fetch is pending
            // returns early instead of starting another one.
            _isUpdateRequired = false;

            // Clubs
            if (_clubRecyclerView.GetAdapter() == null)
            {
                // ClubNames ends with an extra select-club entry, so that row's position equals
                // the club count. Choosing it leads to the clubs navigation in
                // OnClubAdapterSelectedPositionChanged.
                var clubAdapter = new StringSelectableAdapter(_workerFragment.ClubNames);
                clubAdapter.SelectedPositionChanged += OnClubAdapterSelectedPositionChanged;
                _clubRecyclerView.SetAdapter(clubAdapter);
            }

            if (_workerFragment.SelectedClub != null)
            {
                // The index comes from Profile.Clubs, whose order matches ClubNames apart from the
                // appended last entry.
                var i = SecurityManager.User.Profile.Clubs.IndexOf(_workerFragment.SelectedClub);
                ((StringSelectableAdapter)_clubRecyclerView.GetAdapter()).SelectItem(i);
            }

            // Calendar
            if (_calendarRecyclerView.GetAdapter() == null)
            {
                // Null Dates means no fetch has succeeded yet. A fetch starts only if none is
                // running and a club is selected; a running fetch fills the calendar through its
                // own Result callback. Dates already held by the worker are shown directly.
                if (_workerFragment.Dates == null)
                {
                    if (!_workerFragment.IsRunning && _workerFragment.SelectedClub != null)
                    {
                        await _workerFragment.GetBookingDatesAsync();
                    }
                }
                else
                {
                    OnBookingDatesTaskResult();
                }
            }
        }

        #endregion

        #region Event handlers

        private void OnCalendarAdapterItemClicked(object sender, CalendarAdapter.ItemClickedEventArgs e)
        {
            // AutoBookingAvailable dates open the auto booking screen with a serialized
            // AutoBooking placed in the activity intent. Available dates go to timeslots, and any
            // other status does nothing.
            if (e.Item.Status == BookingDateStatus.AutoBookingAvailable)
            {
                var autoBooking = new AutoBooking
                {
                    Club = _workerFragment.SelectedClub,
                    StartDate = e.Item.Date,
                };

                Activity.Intent.PutExtra(IntentConstants.AutoBooking, JsonConvert.SerializeObject(autoBooking));
                Activity.ReplaceFragment(new AutoBookingFragment());
            }
            else if (e.Item.Status == BookingDateStatus.Available)
            {
                NavigateToTimeslots(e.Item.Date);
            }
        }

        private async void OnClubAdapterSelectedPositionChanged(object sender, SelectableAdapter.SelectedPositionChangedEventArgs e)
        {
            var clubIndex = e.SelectedPositions.First();

            // If we somehow selected a club that's too high, just navigate to clubs
            if (clubIndex >= (SecurityManager.User.Profile?.Clubs?.Count ?? -1))
            {
                // Navigate to Clubs
                var clubBroadcastIntent = new Android.Content.Intent(IntentConstants.NavigateToClubs);
                // Sends the NavigateToClubs action as a local broadcast, then finishes the hosting
                // activity.
                LocalBroadcastManager.GetInstance(Context).SendBroadcast(clubBroadcastIntent);

                // Close Account Activity
                Activity.Finish();
                return;
            }

            var selectedClub = SecurityManager.User.Profile.Clubs[clubIndex];
            // Selecting the club that is already current is ignored, so no duplicate fetch is
            // started.
            if (selectedClub == _workerFragment.SelectedClub)
            {
                return;
            }

            _workerFragment.SelectedClub = selectedClub;
            await _workerFragment.GetBookingDatesAsync();
        }

        private void OnSuggestedBookingDateAdapterItemClicked(object sender, SuggestedBookingDateAdapter.ItemClickedEventArgs e)
        {
            NavigateToTimeslots(e.Item.Date);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs from the worker's finally block after every outcome, including cancellation. A
        /// cancelled call finishes after the newer call has stored its task, so IsRunning is still
        /// true and the spinner stays visible.
        /// </summary>
        private void OnBookingDatesTaskCompleted()
        {
            if (!IsAdded || IsDetached || _workerFragment.IsRunning)
            {
                return;
            }

            SetProgressBarVisibility(false);
        }

        /// <summary>
        /// Used for unexpected failures: a short snackbar with no retry. It is skipped when the
        /// fragment is not added, is detached or is hidden.
        /// </summary>
        private void OnBookingDatesTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            _errorSnackbar = Snackbar.Make(View, Resource.String.error_generic, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnBookingDatesTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            // A connected device gets the service-down message, otherwise the connection message.
            // The retry action calls back into the worker's GetBookingDatesAsync.
            var error = Activity.IsConnected
                ? Resource.String.error_down
                : Resource.String.error_connection;

            _errorSnackbar = Snackbar.Make(View, error, Snackbar.LengthLong)
                .SetAction(Resource.String.retry, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.solsavia_booking_auto));

            _errorSnackbar.Show();
        }

        /// <summary>
        /// Adapters are created and their click handlers subscribed only on the first result; later
        /// results only replace the data. It runs after OnBookingDatesTaskCompleted, so the
        /// suggested group's visibility is settled here using the new item count.
        /// </summary>
        private void OnBookingDatesTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }

            // Calendar
            var calendarAdapter = _calendarRecyclerView.GetAdapter() as CalendarAdapter;

            if (calendarAdapter == null)
            {
                calendarAdapter = new CalendarAdapter();
                calendarAdapter.ItemClicked += OnCalendarAdapterItemClicked;
                _calendarRecyclerView.SetAdapter(calendarAdapter);
            }

            calendarAdapter.SetDates(_workerFragment.Dates);

            // Suggested Dates
            var suggestedDateAdapter = _suggestedDateRecyclerView.GetAdapter() as SuggestedBookingDateAdapter;

            if (suggestedDateAdapter == null)
            {
                suggestedDateAdapter = new SuggestedBookingDateAdapter();
                suggestedDateAdapter.ItemClicked += OnSuggestedBookingDateAdapterItemClicked;
                _suggestedDateRecyclerView.SetAdapter(suggestedDateAdapter);
            }

            suggestedDateAdapter.SetSuggestedDates(_workerFragment.SuggestedDates);
            _suggestedDateGroup.Visibility = suggestedDateAdapter.ItemCount == 0 ? ViewStates.Gone : ViewStates.Visible;
        }

        private void OnBookingDatesTaskStarting()
        {
            // Update the UI to show progress
            SetProgressBarVisibility(true);
        }

        /// <summary>
        /// With no selected club, the event is tracked with the fragment, date and user name, and
        /// navigation still continues.
        /// </summary>
        private void NavigateToTimeslots(DateTime date)
        {
            if (_workerFragment.SelectedClub == null)
            {
                Analytics.TrackEvent(
                    eventName: "NoClubForTimeslot",
                    properties: new Dictionary<string, string>
                    {
                        { "Fragment", nameof(NewBookingFragment) },
                        { "Date", date.ToShortDateString() },
                        { "User", SecurityManager.User.Identity.Name }
                    });
            }

            Activity.Intent.PutExtra(IntentConstants.Club, JsonConvert.SerializeObject(_workerFragment.SelectedClub));
            // The date is passed as its Ticks value, and IsMember is always true from this screen.
            Activity.Intent.PutExtra(IntentConstants.Date, date.Ticks);
            Activity.Intent.PutExtra(IntentConstants.IsMember, true);
            Activity.ReplaceFragment(new TimeslotsFragment());
        }

        /// <summary>
        /// Progress and calendar are mutually exclusive. Suggested dates show only when not loading
        /// and the adapter has at least one item; a missing adapter counts as zero items.
        /// </summary>
        private void SetProgressBarVisibility(bool visible)
        {
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            _calendarGroup.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
            _suggestedDateGroup.Visibility = visible || (_suggestedDateRecyclerView.GetAdapter()?.ItemCount ?? 0) == 0 ? ViewStates.Gone : ViewStates.Visible;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Hides the base Activity with a cast to SecondaryActivity, which is null under any other
        /// host type. ReplaceFragment, IsConnected and Intent access go through it.
        /// </summary>
        public SecondaryActivity Activity => base.Activity as SecondaryActivity;

        #endregion

        #region Inner classes

        /// <summary>
        /// Holds state and runs the fetch with no view of its own; the parent reaches it through
        /// the WorkerTag lookup.
        /// </summary>
        class WorkerFragment : BaseFragment
        {
            #region Fields

            /// <summary>
            /// The current fetch, read by IsRunning and replaced on each GetBookingDatesAsync call.
            /// </summary>
            Task<(IList<BookingDateInfo> Dates, IList<SuggestedBookingDateInfo> SuggestedDates)> _bookingDatesTask;
            /// <summary>
            /// Cancellation source for the latest fetch only; a call clears it in finally only if
            /// no newer call has replaced it.
            /// </summary>
            CancellationTokenSource _bookingDatesTaskCancellation;

            #endregion

            #region Fragment lifecycle methods

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                // Retaining the instance keeps the in-flight task and its results across
                // configuration changes.
                RetainInstance = true;

                // Names follow Profile.Clubs order with the select-club placeholder appended last.
                // Null Clubs yields a list holding only the placeholder.
                ClubNames = SecurityManager.User.Profile.Clubs?.Select(c => c.Name).ToList() ?? new List<string>();
                ClubNames.Add(GetString(Resource.String.select_club));

                // Defaults to the first club, or null when the user has none.
                SelectedClub = SecurityManager.User.Profile.Clubs?.FirstOrDefault();

                if (SelectedClub == null)
                {
                    // Track this to see how often it happens
                    Analytics.TrackEvent(
                        eventName: "NoClubForTimeslot",
                        properties: new Dictionary<string, string>
                        {
                            { "Fragment", nameof(NewBookingFragment) + "." + nameof(WorkerFragment) + '.' + nameof(OnCreate) },
                            { "User", SecurityManager.User.Identity.Name }
                        });
                }
            }

            public override void OnDestroy()
            {
                base.OnDestroy();
                // Signals any in-flight fetch to stop when the worker is destroyed.
                _bookingDatesTaskCancellation?.Cancel();
            }

            #endregion

            #region Methods

            public async Task GetBookingDatesAsync()
            {
                // A new request supersedes an unfinished one by signalling the previous
                // cancellation source.
                if (_bookingDatesTask?.IsCompleted == false)
                {
                    _bookingDatesTaskCancellation?.Cancel();
                }

                // The source is also kept in a local, so finally disposes this call's source even
                // after a newer call has replaced the field.
                var bookingDatesTaskCancellation = _bookingDatesTaskCancellation = new CancellationTokenSource();

                // Tell the Fragment the task has started
                ParentFragment?.OnBookingDatesTaskStarting();

                try
                {
                    // Requests a window from now (UTC) to 27 days later, with no suggestion count.
                    // SelectedClub must be non-null here. The service call runs on the thread
                    // pool.
                    _bookingDatesTask = Task.Run(() => TeeBookingService.GetBookingDatesAsync(
                        clubId: SelectedClub.Id,
                        courseId: SelectedClub.CourseId,
                        startDate: DateTime.UtcNow,
                        endDate: DateTime.UtcNow.AddDays(27),
                        suggestionCount: null,
                        cancellationToken: bookingDatesTaskCancellation.Token));

                    var (dates, suggestedDates) = await _bookingDatesTask;

                    // Track this just to see if it happens
                    if (dates == null)
                    {
                        Analytics.TrackEvent(
                            eventName: "NullDatesFromService",
                            properties: new Dictionary<string, string>
                            {
                                { "Fragment", nameof(NewBookingFragment) + '.' + nameof(WorkerFragment) + '.' + nameof(GetBookingDatesAsync) },
                                { "Club (ID)", SelectedClub.Id.ToString() },
                                { "Club (Name)", SelectedClub.Name },
                                { "User", SecurityManager.User.Identity.Name }
                            });
                    }

                    // Dates and SuggestedDates are only assigned on success; every failure branch
                    // leaves the previous values in place.
                    Dates = dates;
                    SuggestedDates = suggestedDates;
                }
                catch (OperationCanceledException)
                {
                    // The task was cancelled, do nothing
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // When access is unauthorized, a login is required and the fetch is passed in
                    // to run again afterwards.
                    SecurityManager.RequireLogin(() => GetBookingDatesAsync());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    // An unreachable service shows the retry snackbar, whose action calls this
                    // method again.
                    ParentFragment?.OnBookingDatesTaskError(() => GetBookingDatesAsync());
                    return;
                }
                catch (Exception e)
                {
                    // Any other failure is logged both as an analytics event and as a crash error
                    // with the same properties, then shown as the generic error.
                    var properties = new Dictionary<string, string>
                    {
                        { "Action", nameof(GetBookingDatesAsync) },
                        { "Fragment", nameof(NewBookingFragment) + '.' + nameof(WorkerFragment) },
                        { "Club (ID)", SelectedClub.Id.ToString() },
                        { "Club (Name)", SelectedClub.Name },
                        { "User", SecurityManager.User.Identity.Name }
                    };

                    Analytics.TrackEvent("HandledError", properties);
                    Crashes.TrackError(e, properties);

                    ParentFragment?.OnBookingDatesTaskError();
                    return;
                }
                finally
                {
                    // Example: call A is cancelled by call B. A's finally sees the field holding
                    // B's source and leaves it alone, but still disposes its own.
                    if (bookingDatesTaskCancellation == _bookingDatesTaskCancellation)
                    {
                        _bookingDatesTaskCancellation = null;
                    }

                    bookingDatesTaskCancellation.Dispose();
                    // Runs before OnBookingDatesTaskResult, so the spinner hides before the new
                    // data is set.
                    ParentFragment?.OnBookingDatesTaskCompleted();
                }

                // Tell the fragment the task has completed
                ParentFragment?.OnBookingDatesTaskResult();
            }

            #endregion

            #region Properties

            public IList<string> ClubNames { get; private set; }

            public IList<BookingDateInfo> Dates { get; private set; }

            /// <summary>
            /// True only while a task exists and has not completed; before the first fetch it is
            /// false.
            /// </summary>
            public bool IsRunning => _bookingDatesTask?.IsCompleted == false;

            /// <summary>
            /// Null when the parent is not a NewBookingFragment; every callback uses ?. so nothing
            /// is reported then.
            /// </summary>
            NewBookingFragment ParentFragment => base.ParentFragment as NewBookingFragment;

            public Club SelectedClub { get; set; }

            public IList<SuggestedBookingDateInfo> SuggestedDates { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            #endregion
        }

        #endregion
    }
}
