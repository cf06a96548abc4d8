/*
 * Lets the member edit an auto booking held by a retained child WorkerFragment, which keeps the
 * data and any running service call across the screen's restarts. OnCreate finds that worker by
 * tag or adds it; OnStart then redraws loaded data or asks the worker to load it, and the worker
 * answers through OnAutoBookingTaskResult, which fills the views. Spinner, radio, add-player and
 * swipe handlers write straight into the worker's AutoBooking, and save or cancel run through the
 * worker's RunAsync, ending in SetResultAndFinish. Progress and errors come back through the
 * IBookingWorkerHost members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.LocalBroadcastManager.Content;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Macaron.Utilities;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    // An auto booking: the club books the players at a free tee time between the earliest and latest time of the day,
    // once the day opens for bookings. New ones come with the club and the day; existing ones with their id.
    public class AutoBookingFragment : BaseFragment, IBookingWorkerHost
    {
        private const int AddBookingEntryRequest = 1;
        private const string AlertDialogTag = "solsavia.autoBookingAlertDialog";
        /// <summary>
        /// Times of day in minutes: 6 * 60 = 360 is 06:00 and 18 * 60 = 1080 is 18:00, in steps of
        /// 30 minutes.
        /// </summary>
        private const int FirstTime = 6 * 60;
        private const int LastTime = 18 * 60;
        private const int MaxPlayerCount = 4;
        private const int TimeStep = 30;
        /// <summary>
        /// The tag the retained worker is found under after the fragment is recreated.
        /// </summary>
        private const string WorkerTag = nameof(WorkerFragment);

        private Button _cancelButton;
        private TextView _clubText;
        private TextView _dateText;
        private Spinner _endSpinner;
        private Snackbar _errorSnackbar;
        private RadioButton _hole9Button;
        private RadioGroup _holeRadio;
        private RecyclerView _playerRecyclerView;
        private ProgressBar _progressBar;
        private Button _saveButton;
        /// <summary>
        /// 1-based slot that was tapped, kept until the add-player activity returns its result.
        /// </summary>
        private int _selectedEntryIndex;
        private Spinner _startSpinner;
        private WorkerFragment _workerFragment;

        /// <summary>
        /// The grid shared by both spinners: (1080 - 360) / 30 + 1 = 25 times, 06:00, 06:30 up to
        /// 18:00; spinner positions are indices into this list.
        /// </summary>
        private static IList<TimeSpan> Times { get; } = Enumerable.Range(0, (LastTime - FirstTime) / TimeStep + 1)
            .Select(i => TimeSpan.FromMinutes(FirstTime + i * TimeStep)).ToList();

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Activity.SetTitle(Resource.String.autoBooking_title);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // Only a completed add-player request with data is handled; a cancelled pick changes
            // nothing.
            if (requestCode != AddBookingEntryRequest || resultCode != (int)Result.Ok || data == null)
            {
                return;
            }

            var player = JsonConvert.DeserializeObject<Player>(data.GetStringExtra(IntentConstants.Player));
            var entries = _workerFragment.AutoBooking.Entries;

            // A player already in a live slot is refused with a snackbar; deleted entries do not
            // block re-adding, and id 0 never counts as a duplicate, so several players without an
            // id can be added.
            if (entries.Any(e => !e.Deleted && e.PlayerId == player.Id && player.Id != 0))
            {
                _errorSnackbar = Snackbar.Make(View, GetString(Resource.String.booking_alreadyBooked, player.Name), Snackbar.LengthShort);
                _errorSnackbar.Show();
                return;
            }

            // The new entry takes the tapped slot; both worker load paths set Entries to a List,
            // so Add works here.
            entries.Add(new AutoBookingEntry
            {
                Index = _selectedEntryIndex,
                IsEditable = true,
                PlayerId = player.Id,
                PlayerName = player.Name ?? GetString(Resource.String.text_player_name, player.FirstName, player.LastName)
            });
            SetAutoBookingData();
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // After a configuration change the retained worker is still attached under WorkerTag,
            // so reusing it keeps the loaded booking and any running call; a new one is added only
            // when none is found.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_auto_booking, container, false);

            _clubText = view.FindViewById<TextView>(Resource.Id.autoBooking_clubText);
            _dateText = view.FindViewById<TextView>(Resource.Id.autoBooking_dateText);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.autoBooking_progressBar);

            // Both spinners show the same list, formatted like 06:30, so a position maps to Times
            // by index in either one.
            var times = Times.Select(t => (object)t.ToString(@"hh\:mm")).ToList();
            _startSpinner = view.FindViewById<Spinner>(Resource.Id.autoBooking_startSpinner);
            _startSpinner.Adapter = new ArrayAdapter(Context, Android.Resource.Layout.SimpleSpinnerItem, times);
            _endSpinner = view.FindViewById<Spinner>(Resource.Id.autoBooking_endSpinner);
            _endSpinner.Adapter = new ArrayAdapter(Context, Android.Resource.Layout.SimpleSpinnerItem, times);

            _holeRadio = view.FindViewById<RadioGroup>(Resource.Id.autoBooking_holeRadio);
            _hole9Button = view.FindViewById<RadioButton>(Resource.Id.autoBooking_hole9Button);

            _playerRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.autoBooking_playerRecycler);
            _playerRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            _saveButton = view.FindViewById<Button>(Resource.Id.autoBooking_saveButton);
            _saveButton.Click += async (sender, e) => await _workerFragment.SaveAutoBookingAsync();

            _cancelButton = view.FindViewById<Button>(Resource.Id.autoBooking_cancelButton);
            _cancelButton.Click += OnCancelButtonClick;

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            _errorSnackbar?.Dismiss();
        }

        /// <summary>
        /// IsLoaded keeps a restart from loading again and overwriting edits already made;
        /// otherwise the worker loads or builds the booking and calls back.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();

            if (_workerFragment.IsLoaded)
            {
                OnAutoBookingTaskResult();
            }
            else
            {
                await _workerFragment.GetAutoBookingAsync();
            }
        }

        private void OnBookingEntryAdapterItemClicked(object sender, BookingEntryAdapter.ItemClickedEventArgs e)
        {
            // Adapter positions start at 0 while entry indexes start at 1: tapping position 2
            // targets slot 3.
            _selectedEntryIndex = e.Position + 1;

            var intent = new Intent(Context, typeof(MemberAddBookingEntryActivity))
                .PutExtra(IntentConstants.AutoBooking, JsonConvert.SerializeObject(_workerFragment.AutoBooking));
            StartActivityForResult(intent, AddBookingEntryRequest);
        }

        private void OnBookingEntryItemSwiped(object sender, BookingEntryItemTouchHelperCallback.BookingEntryItemSwipedEventArgs e)
        {
            // The swiped row's section plus one is its slot; Single needs exactly one live entry
            // there, and that entry is flagged Deleted, not removed, so it stays in the list that
            // is saved.
            var index = ((BookingEntryAdapter)_playerRecyclerView.GetAdapter()).GetSection(e.AdapterPosition) + 1;

            _workerFragment.AutoBooking.Entries.Single(entry => entry.Index == index && !entry.Deleted).Deleted = true;
            SetAutoBookingData();
        }

        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            // Cancelling asks for confirmation first; only the positive button starts the cancel
            // call.
            new AlertDialogFragment()
                .SetTitle(Resource.String.autoBooking_cancel)
                .SetMessage(Resource.String.autoBooking_cancelMessage)
                .SetNegativeButton(Resource.String.generic_noOption)
                .SetPositiveButton(Resource.String.autoBooking_cancel)
                .SetHandler(async (s, args) =>
                {
                    if (args.Which == (int)DialogButtonType.Positive)
                    {
                        await _workerFragment.CancelAutoBookingAsync();
                    }
                })
                .Show(FragmentManager, AlertDialogTag);
        }

        private void OnTimeSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Both dates are rebuilt from both spinners on any change, keeping the booked day:
            // position 4 gives the day plus 08:00 in app time, then ToUniversalTimeFromAppTime
            // converts it back.
            var day = _workerFragment.AutoBooking.StartDate.ToAppTime().Date;

            _workerFragment.AutoBooking.StartDate = (day + Times[_startSpinner.SelectedItemPosition]).ToUniversalTimeFromAppTime();
            _workerFragment.AutoBooking.EndDate = (day + Times[_endSpinner.SelectedItemPosition]).ToUniversalTimeFromAppTime();
        }

        private void OnAutoBookingTaskResult()
        {
            // The worker can call back while this fragment is not attached, and then the views are
            // left alone.
            if (!IsAdded || IsDetached)
            {
                return;
            }

            var autoBooking = _workerFragment.AutoBooking;

            _clubText.Text = autoBooking.Club?.Name;
            _dateText.Text = GetString(Resource.String.format_day, autoBooking.StartDate.ToAppTime().ToJavaDate());
            // Cancel is only offered for a booking that already has an id.
            _cancelButton.Visibility = autoBooking.Id == null ? ViewStates.Gone : ViewStates.Visible;

            // Handlers are detached while the stored values are shown, so setting the selection is
            // not written back as a user edit; a null IsNineHole shows the 18-hole button.
            _startSpinner.ItemSelected -= OnTimeSelected;
            _endSpinner.ItemSelected -= OnTimeSelected;
            _startSpinner.SetSelection(TimeIndex(autoBooking.StartDate));
            _endSpinner.SetSelection(TimeIndex(autoBooking.EndDate));
            _startSpinner.ItemSelected += OnTimeSelected;
            _endSpinner.ItemSelected += OnTimeSelected;

            _holeRadio.CheckedChange -= OnHoleRadioCheckedChange;
            _holeRadio.Check(autoBooking.IsNineHole == true ? Resource.Id.autoBooking_hole9Button : Resource.Id.autoBooking_hole18Button);
            _holeRadio.CheckedChange += OnHoleRadioCheckedChange;

            SetAutoBookingData();
        }

        private void OnHoleRadioCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            _workerFragment.AutoBooking.IsNineHole = e.CheckedId == _hole9Button.Id;
        }

        void IBookingWorkerHost.OnTaskError(Exception error)
        {
            // Errors that arrive while the fragment is not added, detached or hidden are dropped.
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            // Only the two auto-booking exceptions show their own message; any other error shows
            // the generic text.
            new AlertDialogFragment()
                .SetTitle(Resource.String.autoBooking_failed)
                .SetMessage(error is AutoBookingRejectedException || error is AutoBookingDeleteException ? error.Message : GetString(Resource.String.error_generic))
                .SetPositiveButton(Android.Resource.String.Ok)
                .Show(FragmentManager, AlertDialogTag);
        }

        void IBookingWorkerHost.OnTaskError(Action retry)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            // Kept so OnDestroyView can dismiss it; the retry reruns the failed worker call.
            _errorSnackbar = BookingWorkerFragment.ShowNetworkError(this, retry);
        }

        void IBookingWorkerHost.OnTaskRunning(bool running)
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }

            _progressBar.Visibility = running ? ViewStates.Visible : ViewStates.Gone;
            // Save and cancel are disabled while a call runs, alongside RunAsync, which ignores a
            // second call.
            _saveButton.Enabled = _cancelButton.Enabled = !running;
        }

        private void SetAutoBookingData()
        {
            // The adapter and swipe helper are built on the first call only; later calls just hand
            // the current entries to the adapter.
            if (!(_playerRecyclerView.GetAdapter() is BookingEntryAdapter adapter))
            {
                adapter = new BookingEntryAdapter(MaxPlayerCount);
                adapter.ItemClicked += OnBookingEntryAdapterItemClicked;
                _playerRecyclerView.SetAdapter(adapter);

                // No drag directions are allowed, and rows can be swiped towards either side.
                var callback = new BookingEntryItemTouchHelperCallback(_workerFragment.AutoBooking.Entries, 0, ItemTouchHelper.Start | ItemTouchHelper.End);
                callback.BookingEntryItemSwiped += OnBookingEntryItemSwiped;
                new ItemTouchHelper(callback).AttachToRecyclerView(_playerRecyclerView);
            }

            adapter.SetBookingEntries(_workerFragment.AutoBooking.Entries);
        }

        private void SetResultAndFinish(int messageId)
        {
            // The same intent goes out as a local broadcast and as the activity result, carrying
            // the message resource id, before the activity closes.
            var intent = new Intent(IntentConstants.NavigateToBookings).PutExtra(IntentConstants.Message, messageId);

            LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);
            Activity.SetResult(Result.Ok, intent);
            Activity.Finish();
        }

        private static int TimeIndex(DateTime date)
        {
            // Rounds the time of day up to the grid: 08:10 gives 08:30, index 5, and 05:00 gives
            // 06:00, index 0. After 18:00 nothing matches, FirstOrDefault yields 00:00, which is
            // not in Times, so IndexOf returns -1 and the last index, 24, is used.
            var index = Times.IndexOf(Times.FirstOrDefault(t => t >= date.ToAppTime().TimeOfDay));

            return index < 0 ? Times.Count - 1 : index;
        }

        /// <summary>
        /// Retained worker that owns the AutoBooking and runs its service calls; results reach the
        /// screen through ParentFragment and are dropped when no AutoBookingFragment parent is
        /// present.
        /// </summary>
        private class WorkerFragment : BookingWorkerFragment
        {
            public AutoBooking AutoBooking { get; private set; }

            public bool IsLoaded { get; private set; }

            private new AutoBookingFragment ParentFragment => base.ParentFragment as AutoBookingFragment;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Reads the booking from the hosting activity's intent once; since the worker is
                // retained, later restarts keep the edited copy instead of reading the intent
                // again.
                AutoBooking = JsonConvert.DeserializeObject<AutoBooking>(Activity.Intent.GetStringExtra(IntentConstants.AutoBooking));
            }

            public async Task CancelAutoBookingAsync()
            {
                await RunAsync(async token =>
                {
                    // Id.Value needs a saved booking, and the cancel button is only visible when
                    // Id is set; the booking is returned only to give RunAsync a result.
                    await TeeBookingService.CancelAutoBookingAsync(AutoBooking.Id.Value, token);
                    return AutoBooking;
                }, autoBooking => ParentFragment?.SetResultAndFinish(Resource.String.autoBooking_cancelled), CancelAutoBookingAsync);
            }

            public async Task GetAutoBookingAsync()
            {
                // A booking without an id is new and is set up locally, with no service call.
                if (AutoBooking.Id == null)
                {
                    OnNewAutoBooking();
                    return;
                }

                await RunAsync(token => TeeBookingService.GetAutoBookingAsync(AutoBooking.Id.Value, token), autoBooking =>
                {
                    AutoBooking = autoBooking;
                    // Entries is copied into a List so slots can be added later; a missing list
                    // becomes an empty one.
                    AutoBooking.Entries = AutoBooking.Entries?.ToList() ?? new List<AutoBookingEntry>();
                    IsLoaded = true;
                    ParentFragment?.OnAutoBookingTaskResult();
                }, GetAutoBookingAsync);
            }

            public async Task SaveAutoBookingAsync()
            {
                // The whole booking is sent, including entries flagged Deleted.
                await RunAsync(token => TeeBookingService.SaveAutoBookingAsync(AutoBooking, token),
                    autoBooking => ParentFragment?.SetResultAndFinish(Resource.String.autoBooking_saved), SaveAutoBookingAsync);
            }

            // A new auto booking starts with the member in the first place and a window from 08:00 to 10:00.
            private void OnNewAutoBooking()
            {
                var day = AutoBooking.StartDate.ToAppTime().Date;

                // In Times these two values sit at positions 4 and 8.
                AutoBooking.StartDate = day.AddHours(8).ToUniversalTimeFromAppTime();
                AutoBooking.EndDate = day.AddHours(10).ToUniversalTimeFromAppTime();
                // A nine-hole choice passed in is kept; null becomes 18 holes.
                AutoBooking.IsNineHole = AutoBooking.IsNineHole ?? false;
                AutoBooking.Entries = new List<AutoBookingEntry>
                {
                    new AutoBookingEntry
                    {
                        // The first slot holds the signed-in user, with the id parsed from the
                        // passportId claim as an int.
                        Index = 1,
                        IsEditable = true,
                        PlayerId = Convert.ToInt32(SecurityManager.User.FindFirst("passportId").Value),
                        PlayerName = SecurityManager.User.Profile.Name
                    }
                };
                // Marks the data as loaded so OnStart does not rebuild it and discard edits.
                IsLoaded = true;
                ParentFragment?.OnAutoBookingTaskResult();
            }
        }
    }
}
