/*
 * Lets a signed-out user book a tee time. A worker fragment, kept under a tag, owns the Booking
 * read from the activity's Intent and makes every service call. The fragment only draws what the
 * worker holds. OnStart loads the timeslot and club address once, and that load leads to a fee
 * calculation. Each change of players or hole count edits Booking in the worker and recalculates
 * the fee. Pay saves the booking; a state that needs payment opens NewPaymentMethodActivity, whose
 * result completes the booking through CompleteBookingAsync. The worker reports back through
 * ParentFragment callbacks and the IBookingWorkerHost methods, and each of these first checks that
 * the fragment is still added.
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
using AndroidX.ConstraintLayout.Widget;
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
    // The booking of a tee time by someone who is not signed in: the players are entered by name, and the green fees
    // are always paid on the payment page.
    public class GuestBookingFragment : BaseFragment, IBookingWorkerHost
    {
        private const string AlertDialogTag = "solsavia.bookingAlertDialog";
        private const string NewPlayerDialogTag = "solsavia.newPlayerDialog";
        /// <summary>
        /// Request code that ties the NewPaymentMethodActivity result back to OnActivityResult.
        /// </summary>
        private const int NewPaymentMethodRequest = 3;
        /// <summary>
        /// Tag under which the worker is found again in ChildFragmentManager.
        /// </summary>
        private const string WorkerTag = nameof(WorkerFragment);

        private TextView _clubAddressTextView;
        private TextView _clubNameTextView;
        private Group _contentGroup;
        private TextView _dateTextView;
        /// <summary>
        /// Kept so that OnDestroyView can dismiss a network error still on screen.
        /// </summary>
        private Snackbar _errorSnackbar;
        private Group _feeGroup;
        private TextView _feeValueTextView;
        private RadioButton _hole9Button;
        private RadioButton _hole18Button;
        private RadioGroup _holeRadio;
        private RecyclerView _playerRecyclerView;
        private Group _progressGroup;
        private Button _saveButton;
        private TextView _totalValueTextView;
        /// <summary>
        /// Holds the booking and everything loaded for it; the views are refilled from it on every
        /// start.
        /// </summary>
        private WorkerFragment _workerFragment;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Activity.SetTitle(Resource.String.booking_title);
        }

        public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // Only a successful payment result that carries data completes the booking; a
            // cancelled payment page does nothing here.
            if (requestCode == NewPaymentMethodRequest && resultCode == (int)Result.Ok && data != null)
            {
                // The payment page returns the URL and signature that CompleteBookingAsync sends
                // with the second save.
                await _workerFragment.CompleteBookingAsync(data.GetStringExtra(IntentConstants.Url), data.GetStringExtra(IntentConstants.Signature));
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Looks up an existing worker first, so that a second one is not added while one is
            // already attached; only a missing one is created.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.booking, container, false);

            _clubAddressTextView = view.FindViewById<TextView>(Resource.Id.booking_clubAddressText);
            _clubNameTextView = view.FindViewById<TextView>(Resource.Id.booking_clubNameText);
            _contentGroup = view.FindViewById<Group>(Resource.Id.booking_contentGroup);
            _dateTextView = view.FindViewById<TextView>(Resource.Id.booking_dateText);
            _feeGroup = view.FindViewById<Group>(Resource.Id.booking_feeGroup);
            _feeValueTextView = view.FindViewById<TextView>(Resource.Id.booking_feeValueText);
            _progressGroup = view.FindViewById<Group>(Resource.Id.booking_progressGroup);
            _totalValueTextView = view.FindViewById<TextView>(Resource.Id.booking_totalValueText);

            // The layout's fee row is relabelled to show the booking fee, and its green-fee row is
            // hidden.
            view.FindViewById<TextView>(Resource.Id.booking_feeLabelText).SetText(Resource.String.booking_bookingFeeLabel);
            view.FindViewById(Resource.Id.booking_greenFeeGroup).Visibility = ViewStates.Gone;

            _hole9Button = view.FindViewById<RadioButton>(Resource.Id.booking_hole9Button);
            // The same format string is filled with 9 and 18 for the two choices.
            _hole9Button.Text = GetString(Resource.String.booking_hole, 9);
            _hole18Button = view.FindViewById<RadioButton>(Resource.Id.booking_hole18Button);
            _hole18Button.Text = GetString(Resource.String.booking_hole, 18);
            _holeRadio = view.FindViewById<RadioGroup>(Resource.Id.booking_holeRadio);

            _playerRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.booking_playerRecycler);
            _playerRecyclerView.AddItemDecoration(new BookingEntryDividerItemDecoration(Context));
            _playerRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            _saveButton = view.FindViewById<Button>(Resource.Id.booking_saveButton);
            // The save button reads as pay; a tap only starts SaveBookingAsync, and the outcome
            // arrives in OnSaveBookingTaskResult.
            _saveButton.SetText(Resource.String.booking_payButton);
            _saveButton.Click += async (sender, e) => await _workerFragment.SaveBookingAsync();

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // A network error snackbar must not outlive the view it was shown on.
            _errorSnackbar?.Dismiss();
        }

        public override async void OnStart()
        {
            base.OnStart();

            // The booking date is available from the start, because the worker parses Booking in
            // its own OnCreate.
            _dateTextView.Text = GetString(Resource.String.booking_timeslotDate, _workerFragment.Booking.Date.ToAppTime().ToJavaDate());

            // A null ClubAddress means the timeslot has not loaded yet; otherwise, as when the
            // view is rebuilt, the loaded data is only drawn again.
            if (_workerFragment.ClubAddress == null)
            {
                await _workerFragment.GetTimeslotAsync();
            }
            else
            {
                OnTimeslotTaskResult();
            }
        }

        private void OnBookingEntryAdapterItemClicked(object sender, BookingEntryAdapter.ItemClickedEventArgs e)
        {
            // Places are zero-based in the adapter but one-based in BookingEntry.Index: a click on
            // the first place (position 0) adds an entry with Index 1.
            var index = e.Position + 1;

            new NewPlayerDialogFragment()
                .SetHandler(async player => await _workerFragment.AddEntryAsync(index, player))
                .Show(FragmentManager, NewPlayerDialogTag);
        }

        private async void OnBookingEntryItemSwiped(object sender, BookingEntryItemTouchHelperCallback.BookingEntryItemSwipedEventArgs e)
        {
            // The adapter position is first mapped to its section, then shifted by one as on
            // click, so it matches the Index the entry was added with.
            var index = ((BookingEntryAdapter)_playerRecyclerView.GetAdapter()).GetSection(e.AdapterPosition) + 1;

            await _workerFragment.RemoveEntryAsync(index);
        }

        private async void OnHoleRadioCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            // Any checked id other than the 9-hole button counts as 18 holes.
            await _workerFragment.SetNineHoleAsync(e.CheckedId == _hole9Button.Id);
        }

        void IBookingWorkerHost.OnTaskError(Exception error)
        {
            // Errors are dropped while the fragment is not added, is detached or is hidden, so no
            // dialog opens over a screen that is not shown.
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            var dialog = new AlertDialogFragment().SetPositiveButton(Android.Resource.String.Ok);

            // A locked timeslot cannot be booked: the dialog cannot be cancelled, and its button
            // leaves the booking through the activity's back handling.
            if (error is TimeslotLockException)
            {
                dialog.SetTitle(Resource.String.errorDialog_title)
                    .SetMessage(Resource.String.booking_timeslotLocked)
                    .SetHandler((sender, e) => Activity.OnBackPressed())
                    .Cancelable = false;
            }
            else
            {
                // A ServiceException with a non-empty message shows that message; any other error
                // shows the generic text.
                dialog.SetTitle(Resource.String.booking_bookingFailDialogTitle)
                    .SetMessage(error is ServiceException && !string.IsNullOrEmpty(error.Message) ? error.Message : GetString(Resource.String.booking_bookingFailDialogMessage));
            }

            dialog.Show(FragmentManager, AlertDialogTag);
        }

        void IBookingWorkerHost.OnTaskError(Action retry)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            // Replaces any earlier snackbar reference, so only the latest one is dismissed with
            // the view.
            _errorSnackbar = BookingWorkerFragment.ShowNetworkError(this, retry);
        }

        void IBookingWorkerHost.OnTaskRunning(bool running)
        {
            // No IsHidden check here, so the progress group and the button state stay current
            // while the fragment is hidden.
            if (!IsAdded || IsDetached)
            {
                return;
            }

            _progressGroup.Visibility = running ? ViewStates.Visible : ViewStates.Gone;
            // Pay is disabled while a task is reported running, so a second save cannot start on
            // top of one in progress.
            _saveButton.Enabled = !running;
        }

        private void OnBookingFeeTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }

            var priceFormat = GetString(Resource.String.priceFormat);

            // Without a BookingFee the fee row is hidden and its text is set to 0 in the price
            // format.
            _feeGroup.Visibility = _workerFragment.BookingFee == null ? ViewStates.Gone : ViewStates.Visible;
            _feeValueTextView.Text = (_workerFragment.BookingFee?.Fee ?? default(float)).ToString(priceFormat);
            _totalValueTextView.Text = _workerFragment.TotalFee.ToString(priceFormat);

            // The player list is refilled with the same BookingFee, so rows and totals agree.
            SetBookingData();
        }

        // A booking that still needs its payment goes to the payment page, unless it comes back from there.
        private void OnSaveBookingTaskResult(BookingState bookingState, bool isPaymentResult)
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }

            // Maps each failed entry's Index to its reason; the result is null when the state has
            // no entries, and ToDictionary throws if two failed entries share an Index.
            var errors = bookingState.Entries?.Where(e => e.BookingFailReason != null).ToDictionary(e => e.Index, e => e.BookingFailReason);
            ((BookingEntryAdapter)_playerRecyclerView.GetAdapter()).SetErrorMessages(errors);

            // Any failure on a single entry stops here, and the messages on the rows are the only
            // feedback.
            if (errors?.Count > 0)
            {
                return;
            }

            if (bookingState.Confirmed)
            {
                // The confirmation text travels as a string resource id inside a local broadcast,
                // for its receiver to show.
                var intent = new Intent(IntentConstants.NavigateToClubs).PutExtra(IntentConstants.Message, Resource.String.booking_confirmed);

                LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);
                Activity.Finish();
            }
            else if (bookingState.IsPaymentRequired && !isPaymentResult)
            {
                // The whole state goes to the payment page as JSON; its result comes back in
                // OnActivityResult under NewPaymentMethodRequest.
                var intent = new Intent(Context, typeof(NewPaymentMethodActivity))
                    .PutExtra(IntentConstants.BookingState, JsonConvert.SerializeObject(bookingState));
                StartActivityForResult(intent, NewPaymentMethodRequest);
            }
            else
            {
                // Reached when the state is neither confirmed nor waiting for a first payment; the
                // service's own message is shown.
                new AlertDialogFragment()
                    .SetTitle(Resource.String.booking_bookingFailDialogTitle)
                    .SetMessage(bookingState.Message)
                    .SetPositiveButton(Android.Resource.String.Ok)
                    .Show(FragmentManager, AlertDialogTag);
            }
        }

        private void OnTimeslotTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }

            _clubNameTextView.Text = _workerFragment.ClubAddress.Club?.Name;
            // Address lines are joined with a comma: ["1 Road", "Town"] gives "1 Road, Town", and
            // null lines give an empty text.
            _clubAddressTextView.Text = string.Join(", ", _workerFragment.ClubAddress.AddressLines ?? new List<string>());

            // The handler is detached while the saved value is checked, so drawing does not call
            // SetNineHoleAsync and recalculate the fee. Removing it first also keeps exactly one
            // handler attached across repeated calls from OnStart.
            _holeRadio.CheckedChange -= OnHoleRadioCheckedChange;
            _holeRadio.Check(_workerFragment.Booking.IsNineHole == true ? _hole9Button.Id : _hole18Button.Id);
            // When holes cannot change, only the button for the booking's own count stays visible:
            // a 9-hole booking hides the 18-hole button, and the reverse.
            _hole9Button.Visibility = _workerFragment.CanChangeHoles || _workerFragment.Booking.IsNineHole == true ? ViewStates.Visible : ViewStates.Gone;
            _hole18Button.Visibility = _workerFragment.CanChangeHoles || _workerFragment.Booking.IsNineHole != true ? ViewStates.Visible : ViewStates.Gone;
            _holeRadio.CheckedChange += OnHoleRadioCheckedChange;

            // Club data is drawn first, then the fee rows and the players.
            OnBookingFeeTaskResult();
        }

        private void SetBookingData()
        {
            // The adapter and the swipe helper are created only on the first call for a view;
            // later calls only refill the adapter.
            if (!(_playerRecyclerView.GetAdapter() is BookingEntryAdapter adapter))
            {
                // MaxPlayerCount sets how many places the list offers.
                adapter = new BookingEntryAdapter(_workerFragment.Booking.MaxPlayerCount);
                adapter.ItemClicked += OnBookingEntryAdapterItemClicked;
                _playerRecyclerView.SetAdapter(adapter);

                // The callback gets the current Booking.Entries list, with drag turned off (0) and
                // swipes to either side enabled.
                var callback = new BookingEntryItemTouchHelperCallback(_workerFragment.Booking.Entries, 0, ItemTouchHelper.Start | ItemTouchHelper.End);
                callback.BookingEntryItemSwiped += OnBookingEntryItemSwiped;
                new ItemTouchHelper(callback).AttachToRecyclerView(_playerRecyclerView);
            }

            adapter.SetBookingEntries(_workerFragment.Booking.Entries, _workerFragment.BookingFee);
        }

        private class WorkerFragment : BookingWorkerFragment
        {
            public Booking Booking { get; private set; }

            public BookingFee BookingFee { get; private set; }

            /// <summary>
            /// True only when the incoming booking had no hole count, which GetTimeslotAsync reads
            /// before defaulting it.
            /// </summary>
            public bool CanChangeHoles { get; private set; }

            /// <summary>
            /// Stays null until a timeslot load succeeds; the fragment's OnStart uses it to decide
            /// whether to load.
            /// </summary>
            public ClubAddress ClubAddress { get; private set; }

            public float TotalFee => (BookingFee?.Fee ?? default(float))
                + (BookingFee?.Entries?.Sum(e => e.Amount * e.Quantity) ?? default(float))
                - (BookingFee?.PaidFee ?? default(float));

            /// <summary>
            /// Null once the worker has no GuestBookingFragment parent, so every callback is made
            /// with ?.
            /// </summary>
            private new GuestBookingFragment ParentFragment => base.ParentFragment as GuestBookingFragment;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // The activity's Intent must carry the Booking extra; every other member works on
                // this object.
                Booking = JsonConvert.DeserializeObject<Booking>(Activity.Intent.GetStringExtra(IntentConstants.Booking));
            }

            public override async void OnDestroy()
            {
                base.OnDestroy();

                try
                {
                    // Releases the club's timeslot locks on a background thread as the worker goes
                    // away; any failure is swallowed because nothing is left to report it to.
                    await Task.Run(() => TeeBookingService.UnlockTimeslotsAsync(Booking.ClubId, null, default));
                }
                catch (Exception)
                {
                }
            }

            public async Task AddEntryAsync(int index, Player player)
            {
                // The new entry is booked and editable, takes the booking's hole count (false when
                // unset), and copies the handicap index as text.
                Booking.Entries.Add(new BookingEntry
                {
                    Booked = true,
                    Index = index,
                    IsEditable = true,
                    IsNineHole = Booking.IsNineHole ?? false,
                    IsPlayerNameAllowed = true,
                    PlayerFirstName = player.FirstName,
                    PlayerGender = player.Gender,
                    PlayerHandicapIndex = player.HandicapIndex,
                    PlayerHandicapText = player.HandicapIndex?.ToString(),
                    PlayerLastName = player.LastName,
                    PlayerName = player.Name
                });

                // A changed player list changes the fee, so it is recalculated at once.
                await CalculateBookingFeeAsync();
            }

            public async Task CalculateBookingFeeAsync()
            {
                await RunAsync(token => TeeBookingService.CalculateBookingFeeAsync(Booking, token), fee =>
                {
                    // The fee is stored before the parent is told, so OnBookingFeeTaskResult reads
                    // the new value.
                    BookingFee = fee;
                    ParentFragment?.OnBookingFeeTaskResult();
                }, CalculateBookingFeeAsync);
            }

            public async Task CompleteBookingAsync(string paymentUrl, string signature)
            {
                // The retry delegate repeats this call with the same URL and signature.
                await RunAsync(token => TeeBookingService.SaveBookingAsync(Booking, paymentUrl, signature, token),
                    state => ParentFragment?.OnSaveBookingTaskResult(state, true), () => CompleteBookingAsync(paymentUrl, signature));
            }

            // The tee time (locked for this booking) with its players, and the club's address.
            public async Task GetTimeslotAsync()
            {
                await RunAsync(async token =>
                {
                    // Both requests run in order inside one work item, and the result needs both
                    // of them.
                    var timeslot = await TeeBookingService.GetTimeslotAsync(Booking.TimeslotId, null, token);
                    var clubAddress = await TeeBookingService.GetClubAddressAsync(Booking.ClubId, null, null, token);
                    return (timeslot, clubAddress);
                }, result =>
                {
                    // The places come from the timeslot, with an empty list in place of null, so
                    // AddEntryAsync always has a list to add to.
                    Booking.Entries = result.timeslot.Entries?.ToList() ?? new List<BookingEntry>();
                    // This order matters: CanChangeHoles is read while IsNineHole may still be
                    // null, and only then is IsNineHole defaulted to false.
                    CanChangeHoles = Booking.IsNineHole == null;
                    Booking.IsNineHole = Booking.IsNineHole ?? false;
                    ClubAddress = result.clubAddress;
                    ParentFragment?.OnTimeslotTaskResult();
                }, GetTimeslotAsync);

                // A set ClubAddress means the load succeeded; the fee is calculated after it only
                // when none is held yet.
                if (ClubAddress != null && BookingFee == null)
                {
                    await CalculateBookingFeeAsync();
                }
            }

            public async Task RemoveEntryAsync(int index)
            {
                // Exactly one booked entry must have this Index, because Single throws when there
                // are none or several.
                Booking.Entries.Remove(Booking.Entries.Single(e => e.Index == index && e.Booked));

                await CalculateBookingFeeAsync();
            }

            public async Task SaveBookingAsync()
            {
                // A first save reports isPaymentResult false, so a state that needs payment can
                // open the payment page.
                await RunAsync(token => TeeBookingService.SaveBookingAsync(Booking, false, token),
                    state => ParentFragment?.OnSaveBookingTaskResult(state, false), SaveBookingAsync);
            }

            public async Task SetNineHoleAsync(bool isNineHole)
            {
                Booking.IsNineHole = isNineHole;

                // Only editable entries follow the new hole count; the other entries keep their
                // own.
                foreach (var entry in Booking.Entries.Where(e => e.IsEditable))
                {
                    entry.IsNineHole = isNineHole;
                }

                await CalculateBookingFeeAsync();
            }
        }
    }
}
