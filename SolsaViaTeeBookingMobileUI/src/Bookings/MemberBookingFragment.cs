/*
 * Runs the member screen for creating or updating a tee-time booking: it shows the club, date,
 * hole choice, player slots and fees, and drives saving and payment. The booking data and every
 * service call live in the nested WorkerFragment. It is retained across recreation and reports
 * back through the parent's Starting, Error, Completed and Result callbacks, which check IsAdded
 * and IsDetached before touching views. OnStart loads the timeslot when none is held, and the
 * timeslot result fills the hole choice and player list and starts a fee calculation; adding,
 * swiping away or undoing a player, or changing holes, recalculates the fee. Saving posts the
 * booking; when payment is required it goes through a saved-card dialog or
 * NewPaymentMethodActivity, whose result completes the booking before the activity finishes with a
 * broadcast. Separately, location permission and a GoogleApiClient supply an optional last
 * location for the club address lookup.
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
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.Transitions;
using Google.Android.Material.Snackbar;
using Math = System.Math;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using Macaron;
using Macaron.Utilities;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    /// <summary>
    /// Implements the GoogleApiClient connection callbacks so the last known location can be read
    /// for the club address lookup once the client connects.
    /// </summary>
    public class MemberBookingFragment : BaseFragment,
        GoogleApiClient.IConnectionCallbacks,
        GoogleApiClient.IOnConnectionFailedListener
    {
        #region fields

        /// <summary>
        /// AddBookingEntryRequest and LocationPermissionRequest share the value 1 without clashing,
        /// because one is only checked in OnActivityResult and the other only in
        /// OnRequestPermissionsResult.
        /// </summary>
        private const int AddBookingEntryRequest = 1;
        /// <summary>
        /// Dialog fragment tags; BookingAlertDialogTag is reused for every booking error and result
        /// dialog shown by this fragment.
        /// </summary>
        private const string BookingAlertDialogTag = "solsavia.bookingAlertDialog";
        /// <summary>
        /// Bundle keys written in OnSaveInstanceState and read back in OnCreateView and
        /// OnViewCreated.
        /// </summary>
        private const string BookingProgressBarVisibilityKey = "solsavia.bookingProgressBarVisibility";
        private const string CancellationAlertDialogTag = "solsavia.cancellationAlertDialog";
        private const string ClubProgressBarVisibilityKey = "solsavia.clubProgressBarVisibility";
        private const int GoogleApiResolutionRequest = 2;
        private const int LocationPermissionRequest = 1;
        private const int NewPaymentMethodRequest = 3;
        private const string PaymentOptionsDialogTag = "solsavia.paymentOptionsDialog";
        private const string RemovedIndexKey = "solsavia.removedIndex";
        private const string SelectedIndexKey = "solsavia.selectedIndex";
        private const string TimeslotAlertDialogTag = "solsavia.timeslotAlertDialog";
        /// <summary>
        /// Undo snackbar duration in milliseconds after a swipe; a snackbar restored after
        /// recreation uses Snackbar.LengthShort instead.
        /// </summary>
        private const int UndoDuration = 7000;
        /// <summary>
        /// Tag under which the retained worker is added to and looked up in ChildFragmentManager,
        /// so a recreated parent finds the existing worker.
        /// </summary>
        private const string WorkerTag = nameof(WorkerFragment);

        private TextView _bookingProgressTextView;
        private Button _cancelButton;
        private TextView _clubAddressTextView;
        private TextView _clubNameTextView;
        private ProgressBar _clubProgressBar;
        private Group _contentGroup;
        private TextView _dateTextView;
        private Group _feeGroup;
        private TextView _feeLabelTextView;
        private TextView _feeValueTextView;
        private Group _greenFeeGroup;
        private TextView _greenFeeValueTextView;
        private Snackbar _errorSnackbar;
        private GoogleApiClient _googleApiClient;
        private RadioButton _hole9Button;
        private RadioButton _hole18Button;
        private RadioGroup _holeRadio;
        private Snackbar _locationRationaleSnackbar;
        private Group _progressGroup;
        private RecyclerView _playerRecyclerView;
        private Button _saveButton;
        private TextView _totalValueTextView;
        private Snackbar _undoSnackbar;
        private WorkerFragment _workerFragment;
        /// <summary>
        /// One-based slot index of an entry removed by swipe and still undoable; -1 means no
        /// removal is pending.
        /// </summary>
        private int _removedEntryIndex = -1;
        /// <summary>
        /// One-based slot index of the last tapped or auto-filled slot, used to add a player there
        /// and to show that row's fee spinner; -1 means none.
        /// </summary>
        private int _selectedEntryIndex = -1;

        #endregion

        #region methods

        /// <summary>
        /// Runs after OnCreateView, so View exists for the rationale snackbar; the GoogleApiClient
        /// is only connected here when location permission is already held.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            Activity.SetTitle(Resource.String.booking_title);

            // Slide transitions are only assigned on Lollipop and later.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                EnterTransition = new Slide(GravityFlags.End);
                ExitTransition = new Slide(GravityFlags.Start);
            }

            // With permission denied, the client is not connected here; connection waits for
            // OnRequestPermissionsResult, which either connects or looks up the club address
            // without a location.
            if (ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.AccessFineLocation) == Permission.Denied)
            {
                // When a rationale is due, the permission request is delayed until the user taps
                // Ok on the indefinite snackbar.
                if (ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
                {
                    _locationRationaleSnackbar = Snackbar
                        .Make(View, Resource.String.booking_locationRationale, Snackbar.LengthIndefinite)
                        .SetAction(Android.Resource.String.Ok, view =>
                        {
                            RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
                        })
                        .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.accent));

                    _locationRationaleSnackbar.Show();
                }
                else
                {
                    RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
                }
            }
            else
            {
                _googleApiClient.Connect();
            }
        }

        /// <summary>
        /// Routes activity results by request code; any result other than Result.Ok is ignored, so
        /// a cancelled add-player or payment screen leaves the booking unchanged.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == AddBookingEntryRequest && resultCode == (int)Result.Ok)
            {
                OnAddBookingEntryResult(data);
            }
            else if (requestCode == GoogleApiResolutionRequest && resultCode == (int)Result.Ok)
            {
                // The user resolved the Play services problem started in OnConnectionFailed, so
                // connecting is tried again.
                _googleApiClient.Connect();
            }
            else if (requestCode == NewPaymentMethodRequest && resultCode == (int)Result.Ok)
            {
                OnPaymentCompletedResult(data);
            }
        }

        /// <summary>
        /// Builds the location client with this fragment as both connection and failure listener,
        /// and reuses the retained worker if one survived recreation so running tasks and loaded
        /// data are kept.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _googleApiClient = new GoogleApiClient
                .Builder(Context, this, this)
                .AddApi(LocationServices.API)
                .Build();
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                // Only added when none was found, so at most one worker exists under WorkerTag.
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        /// <summary>
        /// Inflates the layout and binds every view field; the click handlers wired here call into
        /// the worker.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.booking, container, false);

            _bookingProgressTextView = (TextView)view.FindViewById(Resource.Id.booking_progressText);

            _cancelButton = (Button)view.FindViewById(Resource.Id.booking_cancelButton);
            _cancelButton.Click += OnCancelButtonClick;

            _clubAddressTextView = (TextView)view.FindViewById(Resource.Id.booking_clubAddressText);
            _clubProgressBar = (ProgressBar)view.FindViewById(Resource.Id.booking_clubProgress);
            _clubNameTextView = (TextView)view.FindViewById(Resource.Id.booking_clubNameText);

            _contentGroup = (Group)view.FindViewById(Resource.Id.booking_contentGroup);

            _dateTextView = (TextView)view.FindViewById(Resource.Id.booking_dateText);

            _feeGroup = (Group)view.FindViewById(Resource.Id.booking_feeGroup);
            _feeLabelTextView = (TextView)view.FindViewById(Resource.Id.booking_feeLabelText);
            _feeValueTextView = (TextView)view.FindViewById(Resource.Id.booking_feeValueText);

            _greenFeeGroup = (Group)view.FindViewById(Resource.Id.booking_greenFeeGroup);
            _greenFeeValueTextView = (TextView)view.FindViewById(Resource.Id.booking_greenFeeValueText);

            _hole9Button = (RadioButton)view.FindViewById(Resource.Id.booking_hole9Button);
            // The same format string gives both radio labels, with 9 and 18 as its argument.
            _hole9Button.SetText(GetString(Resource.String.booking_hole, 9), TextView.BufferType.Normal);
            _hole18Button = (RadioButton)view.FindViewById(Resource.Id.booking_hole18Button);
            _hole18Button.SetText(GetString(Resource.String.booking_hole, 18), TextView.BufferType.Normal);
            _holeRadio = (RadioGroup)view.FindViewById(Resource.Id.booking_holeRadio);

            _playerRecyclerView = (RecyclerView)view.FindViewById(Resource.Id.booking_playerRecycler);
            _playerRecyclerView.AddItemDecoration(new BookingEntryDividerItemDecoration(Context));
            _playerRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            _progressGroup = (Group)view.FindViewById(Resource.Id.booking_progressGroup);

            _saveButton = (Button)view.FindViewById(Resource.Id.booking_saveButton);
            _saveButton.Click += OnSaveButtonClick;

            _totalValueTextView = (TextView)view.FindViewById(Resource.Id.booking_totalValueText);

            // Restores the two progress indicators after recreation; the current visibility is the
            // fallback when a key is missing.
            if (savedInstanceState != null)
            {
                var bookingProgressBarVisibility = (ViewStates)savedInstanceState.GetInt(
                    BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
                SetBookingProgressBarVisibility(bookingProgressBarVisibility == ViewStates.Visible);

                var clubProgressBarVisibility = (ViewStates)savedInstanceState.GetInt(
                    ClubProgressBarVisibilityKey, (int)_clubProgressBar.Visibility);
                SetClubAddressProgressBarVisibility(clubProgressBarVisibility == ViewStates.Visible);

            }
            return view;
        }

        /// <summary>
        /// Snackbars tied to the destroyed view are dismissed; the undo snackbar is only dismissed
        /// when the fragment is no longer added.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();

            _errorSnackbar?.Dismiss();
            _locationRationaleSnackbar?.Dismiss();

            if (!IsAdded)
            {
                _undoSnackbar?.Dismiss();
            }
        }

        /// <summary>
        /// On grant, the club progress is shown and the client connects, leading to OnConnected; on
        /// denial, or with an empty result array, the club address is requested with no location.
        /// </summary>
        public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == LocationPermissionRequest)
            {
                if (grantResults?.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    SetClubAddressProgressBarVisibility(true);
                    _googleApiClient.Connect();
                }
                else
                {
                    await _workerFragment.GetClubAddressAsync(null);
                }
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            // Shows a dialog the worker held back because it could not be shown while the activity
            // had saved state (see OnTimeslotTaskError).
            _workerFragment.ShowPendingDialogIfAny();
        }

        /// <summary>
        /// The null checks cover a fragment whose view was never created; a pending undo is stored
        /// and its snackbar dismissed so OnViewCreated can show it again.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            if (_progressGroup != null)
            {
                outState.PutInt(BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
            }
            if (_clubProgressBar != null)
            {
                outState.PutInt(ClubProgressBarVisibilityKey, (int)_clubProgressBar.Visibility);
            }
            outState.PutInt(SelectedIndexKey, _selectedEntryIndex);

            if (_undoSnackbar?.IsShown ?? false)
            {
                outState.PutInt(RemovedIndexKey, _removedEntryIndex);

                _undoSnackbar.Dismiss();
            }
        }

        /// <summary>
        /// Listeners are registered on every start and removed in OnStop; the date is shown in app
        /// time from the worker's booking.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();

            _googleApiClient.RegisterConnectionCallbacks(this);
            _googleApiClient.RegisterConnectionFailedListener(this);
            _dateTextView.Text = GetString(Resource.String.booking_timeslotDate,
                _workerFragment.Booking.Date.ToAppTime().ToJavaDate());

            // First start loads the timeslot; after recreation the worker already holds it, so
            // views are rebuilt from its data without another request.
            if (_workerFragment.Timeslot == null)
            {
                await _workerFragment.GetTimeslotAsync();
            }
            else
            {
                SetHoleData();
                SetBookingData();
                OnBookingFeeTaskResult();
            }
            // A fee calculation that outlived the old view gets its row spinner and disabled save
            // button back, but only when a slot is selected.
            if (_workerFragment.IsBookingFeeTaskRunning && _selectedEntryIndex > 0)
            {
                OnBookingFeeTaskStarting();
            }
            if (_workerFragment.BookingFee != null)
            {
                OnBookingFeeTaskResult();
            }
        }

        /// <summary>
        /// Disconnects the location client when the fragment stops; OnStart only registers
        /// listeners and does not connect it again.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            _googleApiClient.UnregisterConnectionCallbacks(this);
            _googleApiClient.UnregisterConnectionFailedListener(this);
            _googleApiClient.Disconnect();
        }

        /// <summary>
        /// Restores the selected and removed indices; a pending removal brings back the undo
        /// snackbar, and a null entry makes ShowUndoSnackbar find the entry itself.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            if (savedInstanceState != null)
            {
                _removedEntryIndex = savedInstanceState.GetInt(RemovedIndexKey, -1);
                _selectedEntryIndex = savedInstanceState.GetInt(SelectedIndexKey, -1);

                if (_removedEntryIndex != -1)
                {
                    ShowUndoSnackbar(Snackbar.LengthShort, null);
                }
            }
        }

        /// <summary>
        /// Handles the player picked in MemberAddBookingEntryActivity; a null Intent means nothing
        /// was returned and the booking stays unchanged.
        /// </summary>
        private async void OnAddBookingEntryResult(Intent data)
        {
            if (data == null)
            {
                return;
            }
            var player = JsonConvert.DeserializeObject<Player>(data.GetStringExtra(IntentConstants.Player));

            // A player Id of 0 skips the duplicate check; any other Id is accepted only if no
            // booked entry already has it. For example, with player 42 booked in slot 2, choosing
            // 42 again shows the already-booked snackbar.
            if (player.Id == 0 || _workerFragment.Booking.Entries.All(entry => entry.PlayerId != player.Id || !entry.Booked))
            {
                // The new entry goes into the slot remembered in _selectedEntryIndex and takes the
                // booking's hole setting, with null counted as 18 holes.
                _workerFragment.Booking.Entries.Add(new BookingEntry
                {
                    Booked = true,
                    Index = _selectedEntryIndex,
                    IsEditable = true,
                    IsNineHole = _workerFragment.Booking.IsNineHole ?? false,
                    IsPlayerNameAllowed = true,
                    PlayerFirstName = player.FirstName,
                    PlayerGender = player.Gender,
                    PlayerHandicapIndex = player.HandicapIndex,
                    PlayerHandicapText = player.HandicapIndex?.ToString(),
                    PlayerId = player.Id,
                    PlayerLastName = player.LastName,
                    PlayerName = player.Name
                });
                SetBookingData();

                await _workerFragment.CalculateBookingFeeAsync();
            }
            else
            {
                _errorSnackbar = Snackbar.Make(View, GetString(Resource.String.booking_alreadyBooked, player.Name), Snackbar.LengthShort);
                _errorSnackbar.Show();
            }
        }

        /// <summary>
        /// A pending swipe removal is made final before opening the picker, because the serialized
        /// booking sent to the picker must not change under an undo.
        /// </summary>
        private void OnBookingEntryAdapterItemClicked(object sender, BookingEntryAdapter.ItemClickedEventArgs e)
        {
            CommitBookingEntryRemovalIfAny();

            // Adapter positions start at 0 and entry indexes start at 1, so position 2 selects
            // slot 3.
            _selectedEntryIndex = e.Position + 1;

            var intent = new Intent(Context, typeof(MemberAddBookingEntryActivity))
                .PutExtra(IntentConstants.Booking, JsonConvert.SerializeObject(_workerFragment.Booking));
            StartActivityForResult(intent, AddBookingEntryRequest);
        }

        /// <summary>
        /// Removes the swiped player; a removal that was still undoable is made final first, so
        /// only one removal can be undone at a time.
        /// </summary>
        private async void OnBookingEntryItemSwiped(object sender, BookingEntryItemTouchHelperCallback.BookingEntryItemSwipedEventArgs e)
        {
            CommitBookingEntryRemovalIfAny();

            var adapter = (BookingEntryAdapter)_playerRecyclerView.GetAdapter();
            // The adapter maps the row position to a section, and adding 1 gives the entry index;
            // Single throws unless exactly one booked entry has that index.
            var index = adapter.GetSection(e.AdapterPosition) + 1;
            var bookingEntry = _workerFragment.Booking.Entries.Single(be => be.Index == index && be.Booked);

            // An entry without an Id was never saved, so it is taken out of the list and kept on
            // the worker for undo; a saved entry stays in the list but is marked unbooked.
            if (!bookingEntry.Id.HasValue)
            {
                _workerFragment.LastRemovedBookingEntry = bookingEntry;
                _workerFragment.Booking.Entries.Remove(bookingEntry);
            }
            else
            {
                bookingEntry.Booked = false;
            }
            _selectedEntryIndex = index;
            _removedEntryIndex = index;

            // Clears any server error shown for that slot, since its player is gone.
            _workerFragment.ErrorMessages?.Remove(index);

            adapter.NotifySectionChanged(index - 1);

            ShowUndoSnackbar(UndoDuration, bookingEntry);

            await _workerFragment.CalculateBookingFeeAsync();
        }

        /// <summary>
        /// The dialog calls the handler for every button, so the handler itself checks for the
        /// positive one.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            new AlertDialogFragment()
                .SetTitle(Resource.String.booking_cancellationDialogTitle)
                .SetMessage(Resource.String.booking_cancellationDialogMessage)
                .SetNegativeButton(Resource.String.generic_noOption)
                .SetPositiveButton(Resource.String.booking_cancellationDialogPositiveButton)
                .SetHandler(OnCancellationDialogPositiveButtonClick)
                .Show(FragmentManager, CancellationAlertDialogTag);
        }

        /// <summary>
        /// Cancels the whole booking: unsaved entries are removed, saved editable entries are
        /// unbooked, and entries that are not editable are kept as they are before saving.
        /// </summary>
        private async void OnCancellationDialogPositiveButtonClick(object sender, DialogClickEventArgs e)
        {
            if (e.Which != (int)DialogButtonType.Positive)
            {
                return;
            }
            for (var i = 0; i < _workerFragment.Booking.Entries.Count; i++)
            {
                var bookingEntry = _workerFragment.Booking.Entries[i];

                if (!bookingEntry.Id.HasValue)
                {
                    _workerFragment.Booking.Entries.Remove(bookingEntry);
                    // Steps back so the entry that moved into the removed position is not skipped;
                    // for [new, saved, new], both new entries are removed and the saved one is
                    // unbooked.
                    i--;
                }
                else if (bookingEntry.IsEditable)
                {
                    bookingEntry.Booked = false;
                }
            }

            await _workerFragment.SaveBookingAsync();
        }

        /// <summary>
        /// Changing holes applies the choice to the booking and to every entry, and the selection
        /// is cleared because the fee change affects all rows rather than one slot.
        /// </summary>
        private async void OnHoleRadioCheckedChanged(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            _workerFragment.Booking.IsNineHole = _holeRadio.CheckedRadioButtonId == _hole9Button.Id;

            foreach (var bookingEntry in _workerFragment.Booking.Entries)
            {
                bookingEntry.IsNineHole = _workerFragment.Booking.IsNineHole;
            }
            _selectedEntryIndex = -1;

            await _workerFragment.CalculateBookingFeeAsync();
        }

        /// <summary>
        /// The payment screen returns a signature and a URL; the signature is stored on
        /// BookingState, where CompleteBookingAsync reads it.
        /// </summary>
        private async void OnPaymentCompletedResult(Intent data)
        {
            if (data == null)
            {
                return;
            }
            _workerFragment.BookingState.Signature = data.GetStringExtra(IntentConstants.Signature);

            await _workerFragment.CompleteBookingAsync(data.GetStringExtra(IntentConstants.Url));
        }

        private async void OnSaveButtonClick(object sender, EventArgs e)
        {
            await _workerFragment.SaveBookingAsync();
        }

        /// <summary>
        /// Makes a pending swipe removal permanent by dismissing the undo snackbar and forgetting
        /// the removed index and entry; it does nothing when no removal is pending.
        /// </summary>
        private void CommitBookingEntryRemovalIfAny()
        {
            if (_removedEntryIndex == -1)
            {
                return;
            }
            _undoSnackbar?.Dismiss();

            _removedEntryIndex = -1;
            _workerFragment.LastRemovedBookingEntry = null;
        }

        /// <summary>
        /// Reverses ShowBookingProgress by showing only views it set to Invisible; views set to
        /// Gone by the fee display stay hidden.
        /// </summary>
        private void HideBookingProgress()
        {
            _progressGroup.Visibility = ViewStates.Gone;
            _contentGroup.Visibility = ViewStates.Visible;

            if (_cancelButton.Visibility == ViewStates.Invisible)
            {
                _cancelButton.Visibility = ViewStates.Visible;
            }
            if (_feeGroup.Visibility == ViewStates.Invisible)
            {
                _feeGroup.Visibility = ViewStates.Visible;
            }
            if (_greenFeeGroup.Visibility == ViewStates.Invisible)
            {
                _greenFeeGroup.Visibility = ViewStates.Visible;
            }
            if (_saveButton.Visibility == ViewStates.Invisible)
            {
                _saveButton.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// The adapter, click handler and swipe helper are created once; later calls only push the
        /// current entries and fee into the existing adapter.
        /// </summary>
        private void SetBookingData()
        {
            var adapter = _playerRecyclerView.GetAdapter() as BookingEntryAdapter;
            if (adapter == null)
            {
                // The adapter gets the maximum player count, and rows are grouped into sections by
                // slot number.
                adapter = new BookingEntryAdapter(_workerFragment.Booking.MaxPlayerCount);
                adapter.ItemClicked += OnBookingEntryAdapterItemClicked;
                _playerRecyclerView.SetAdapter(adapter);

                // The swipe callback is given the entry list that is current when the adapter is
                // first created.
                var callback = new BookingEntryItemTouchHelperCallback(_workerFragment.Booking.Entries, 0,
                    ItemTouchHelper.Start | ItemTouchHelper.End);
                callback.BookingEntryItemSwiped += OnBookingEntryItemSwiped;

                new ItemTouchHelper(callback).AttachToRecyclerView(_playerRecyclerView);
            }
            adapter.SetBookingEntries(_workerFragment.Booking.Entries, _workerFragment.BookingFee);
        }

        /// <summary>
        /// The content and the full-screen progress replace each other; there is never a state
        /// where both are visible.
        /// </summary>
        private void SetBookingProgressBarVisibility(bool visible)
        {
            _contentGroup.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
            _progressGroup.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Name and address go Invisible, not Gone, so the layout keeps its space while the small
        /// progress bar is shown.
        /// </summary>
        private void SetClubAddressProgressBarVisibility(bool visible)
        {
            _clubNameTextView.Visibility = _clubAddressTextView.Visibility = visible ? ViewStates.Invisible : ViewStates.Visible;
            _clubProgressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// The listener is detached while the radio is set in code, so a programmatic Check does
        /// not start a fee calculation, and it is attached again afterwards.
        /// </summary>
        private void SetHoleData()
        {
            _holeRadio.CheckedChange -= OnHoleRadioCheckedChanged;
            if (_workerFragment.CanChangeHoles)
            {
                // A null IsNineHole selects 18 holes.
                _holeRadio.Check(_workerFragment.Booking.IsNineHole == true
                    ? _hole9Button.Id
                    : _hole18Button.Id);
            }
            else
            {
                // When holes cannot change, the option not in use is hidden so only the booked
                // choice remains.
                if (_workerFragment.Booking.IsNineHole == true)
                {
                    _hole18Button.Visibility = ViewStates.Gone;
                    _holeRadio.Check(_hole9Button.Id);
                }
                else
                {
                    _hole9Button.Visibility = ViewStates.Gone;
                    _holeRadio.Check(_hole18Button.Id);
                }
            }
            _holeRadio.CheckedChange += OnHoleRadioCheckedChanged;
        }

        /// <summary>
        /// Sends the same Intent as a local broadcast and as the activity result, with the message
        /// chosen by whether an existing booking was updated.
        /// </summary>
        private void SetResultAndFinish()
        {
            var intent = new Intent(IntentConstants.NavigateToBookings)
                .PutExtra(IntentConstants.Message, _workerFragment.IsBookingUpdating ? Resource.String.booking_updated : Resource.String.booking_confirmed);

            LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);
            Activity.SetResult(Result.Ok, intent);
            Activity.Finish();
        }

        /// <summary>
        /// A titleId of 0 uses the default failure title, a positive id uses that title, and a
        /// negative id such as -1 shows no title; a null or empty message falls back to the default
        /// message.
        /// </summary>
        private void ShowBookingError(string message = null, int titleId = 0)
        {
            var dialog = new AlertDialogFragment().SetPositiveButton(Android.Resource.String.Ok);

            if (titleId == 0)
            {
                dialog.SetTitle(Resource.String.booking_bookingFailDialogTitle);
            }
            else if (titleId > 0)
            {
                dialog.SetTitle(titleId);
            }
            if (string.IsNullOrEmpty(message))
            {
                dialog.SetMessage(Resource.String.booking_bookingFailDialogMessage);
            }
            else
            {
                dialog.SetMessage(message);
            }
            dialog.Show(FragmentManager, BookingAlertDialogTag);
        }

        /// <summary>
        /// Visible action and fee views are set to Invisible, not Gone, which is the state
        /// HideBookingProgress looks for when restoring them.
        /// </summary>
        private void ShowBookingProgress(int messageId)
        {
            _progressGroup.Visibility = ViewStates.Visible;
            _contentGroup.Visibility = ViewStates.Gone;

            if (_cancelButton.Visibility == ViewStates.Visible)
            {
                _cancelButton.Visibility = ViewStates.Invisible;
            }
            if (_feeGroup.Visibility == ViewStates.Visible)
            {
                _feeGroup.Visibility = ViewStates.Invisible;
            }
            if (_greenFeeGroup.Visibility == ViewStates.Visible)
            {
                _greenFeeGroup.Visibility = ViewStates.Invisible;
            }
            if (_saveButton.Visibility == ViewStates.Visible)
            {
                _saveButton.Visibility = ViewStates.Invisible;
            }
            _bookingProgressTextView.SetText(messageId);
        }

        /// <summary>
        /// The message depends on whether the activity reports a connection; the retry action runs
        /// the callback, which calls the failed worker method again.
        /// </summary>
        private void ShowNetworkError(Action callback)
        {
            var messageId = ((BaseActivity)Activity).IsConnected
                ? Resource.String.errorDialog_messageNoResponse
                : Resource.String.errorDialog_messageNoNetwork;

            _errorSnackbar = Snackbar
                .Make(View, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.errorDialog_retry, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.accent));
            _errorSnackbar.Show();
        }

        /// <summary>
        /// The undo snackbar names the removed player; the undo action works on the fragment's
        /// removed index, not on the entry object shown here.
        /// </summary>
        private void ShowUndoSnackbar(int duration, BookingEntry entry)
        {
            if (entry == null)
            {
                // After recreation no entry is passed, so the retained unsaved entry is used, or
                // else the unbooked saved entry in the removed slot.
                entry = _workerFragment.LastRemovedBookingEntry
                    ?? _workerFragment.Booking.Entries.Single(e => e.Index == _removedEntryIndex && !e.Booked);
            }
            // Falls back to a first and last name format when the entry has no PlayerName.
            var name = entry.PlayerName ?? GetString(Resource.String.booking_playerFullName,
                entry.PlayerFirstName, entry.PlayerLastName);
            _undoSnackbar = Snackbar
                .Make(View, GetString(Resource.String.booking_playerRemoved, name), duration)
                .SetAction(Resource.String.booking_undo, view => UndoBookingEntryRemoval())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.accent));
            _undoSnackbar.Show();
        }

        /// <summary>
        /// The payment screen gets the whole BookingState, which OnSaveBookingTaskResult has just
        /// filled with the booking's fields; its result comes back as NewPaymentMethodRequest.
        /// </summary>
        private void StartNewPaymentMethodActivity()
        {
            var intent = new Intent(Context, typeof(NewPaymentMethodActivity))
                .PutExtra(IntentConstants.BookingState, JsonConvert.SerializeObject(_workerFragment.BookingState));
            StartActivityForResult(intent, NewPaymentMethodRequest);
        }

        /// <summary>
        /// Undoes the last swipe the way it was done: a saved entry is booked again, and an unsaved
        /// one is added back to the list.
        /// </summary>
        private async void UndoBookingEntryRemoval()
        {
            if (_removedEntryIndex == -1)
            {
                return;
            }
            if (_workerFragment.LastRemovedBookingEntry == null)
            {
                _workerFragment.Booking.Entries.Single(e => e.Index == _removedEntryIndex && !e.Booked).Booked = true;
            }
            else
            {
                _workerFragment.Booking.Entries.Add(_workerFragment.LastRemovedBookingEntry);
            }
            ((BookingEntryAdapter)_playerRecyclerView.GetAdapter()).NotifySectionChanged(_removedEntryIndex - 1);

            _removedEntryIndex = -1;
            _workerFragment.LastRemovedBookingEntry = null;

            await _workerFragment.CalculateBookingFeeAsync();
        }

        /// <summary>
        /// Rebuilds the per-slot error map from the server's entries and returns false when any
        /// entry has a BookingFailReason. For example, a reason on the entry with Index 2 gives {2:
        /// reason}, which is pushed to the adapter. Null or error-free entries clear the map and
        /// return true.
        /// </summary>
        private bool ValidateEntries(IEnumerable<BookingEntry> entries)
        {
            var errors = entries?.Where(e => e.BookingFailReason != null).ToList();
            _workerFragment.ErrorMessages = new Dictionary<int, string>();

            if (errors != null && errors.Count != 0)
            {
                foreach (var entry in errors)
                {
                    if (entry.BookingFailReason != null)
                    {
                        _workerFragment.ErrorMessages[entry.Index] = entry.BookingFailReason;
                    }
                }
                ((BookingEntryAdapter)_playerRecyclerView.GetAdapter()).SetErrorMessages(_workerFragment.ErrorMessages);
                return false;
            }
            return true;
        }

        #region GoogleApiClient interface implementation

        /// <summary>
        /// With a cached club address the view is just filled in; otherwise the last location,
        /// which can be null, is passed to the lookup.
        /// </summary>
        public async void OnConnected(Bundle connectionHint)
        {
            if (_workerFragment.ClubAddress == null)
            {
                var location = LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient);
                await _workerFragment.GetClubAddressAsync(location);
            }
            else
            {
                OnClubAddressTaskResult();
            }
        }

        /// <summary>
        /// A resolvable failure starts the Play services resolution screen, whose Ok result
        /// reconnects; otherwise the address is loaded without a location or taken from the cache.
        /// </summary>
        public async void OnConnectionFailed(ConnectionResult result)
        {
            if (result.HasResolution)
            {
                result.StartResolutionForResult(Activity, GoogleApiResolutionRequest);
            }
            else if (_workerFragment.ClubAddress == null)
            {
                await _workerFragment.GetClubAddressAsync(null);
            }
            else
            {
                OnClubAddressTaskResult();
            }
        }

        public void OnConnectionSuspended(int cause)
        {
        }

        #endregion

        #region task callback methods

        /// <summary>
        /// Fee calculation finished on any outcome: the adapter is refreshed, save is enabled again
        /// and the full-screen progress from the first timeslot load is removed.
        /// </summary>
        private void OnBookingFeeTaskCompleted()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            SetBookingData();

            _saveButton.Enabled = true;
            SetBookingProgressBarVisibility(false);
        }

        /// <summary>
        /// A PlayerNotAllowedException shows its message in a dialog with no title; any other fee
        /// error only shows a short snackbar.
        /// </summary>
        private void OnBookingFeeTaskError(Exception ex)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            if (ex is PlayerNotAllowedException)
            {
                ShowBookingError(ex.Message, -1);
                return;
            }
            _errorSnackbar = Snackbar.Make(View, Resource.String.booking_feeError, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Network failure during fee calculation: a snackbar offers a retry, unless the fragment
        /// is detached or hidden.
        /// </summary>
        private void OnBookingFeeTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowNetworkError(callback);
        }

        /// <summary>
        /// Renders the fee area from TotalFee. When the total is 0, fees are hidden and the cancel
        /// button is shown only for an update. A non-zero total implies BookingFee and its Entries
        /// are set, so the later dereferences do not see null.
        /// </summary>
        private void OnBookingFeeTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            _cancelButton.Visibility = _workerFragment.IsBookingUpdating ? ViewStates.Visible : ViewStates.Gone;
            _saveButton.Visibility = ViewStates.Visible;

            _feeGroup.Visibility = _greenFeeGroup.Visibility = _workerFragment.TotalFee != 0 ? ViewStates.Visible : ViewStates.Gone;
            // A negative total is a refund. For example, Fee 10, extras 30 and PaidFee 25 give 15,
            // so the button reads pay, the fee shows 10 and the total 15; Fee 0, extras 20 and
            // PaidFee 50 give -30, so the fee shows 30 as a reimbursement, the total 0 and the
            // button reads confirm.
            var reimbursement = _workerFragment.TotalFee < 0;
            _saveButton.SetText(_feeGroup.Visibility == ViewStates.Gone || reimbursement
                ? Resource.String.booking_confirmButton
                : Resource.String.booking_payButton);

            if (_feeGroup.Visibility == ViewStates.Gone)
            {
                return;
            }
            var priceFormat = GetString(Resource.String.priceFormat);
            _feeLabelTextView.SetText(reimbursement ? Resource.String.booking_reimbursementLabel : Resource.String.booking_bookingFeeLabel);
            _feeValueTextView.Text = (reimbursement
                    ? Math.Abs(_workerFragment.TotalFee)
                    : _workerFragment.BookingFee.Fee ?? default(float)).ToString(priceFormat);
            _totalValueTextView.Text = (reimbursement ? default(float) : _workerFragment.TotalFee).ToString(priceFormat);

            if (_workerFragment.IsBookingUpdating)
            {
                // For an update, the green fee line shows what was already paid.
                _greenFeeGroup.Visibility = _greenFeeValueTextView.Visibility = ViewStates.Visible;
                _greenFeeValueTextView.Text = (_workerFragment.BookingFee.PaidFee ?? default(float)).ToString(priceFormat);
            }
            else
            {
                _greenFeeGroup.Visibility = _greenFeeValueTextView.Visibility = ViewStates.Gone;
            }
            // Reached only when fees are shown, so the cancel button stays hidden whenever there
            // is an amount to pay or refund.
            _cancelButton.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Shows the spinner on the selected row (index minus 1 for the zero-based section) and
        /// blocks saving until OnBookingFeeTaskCompleted enables it again.
        /// </summary>
        private void OnBookingFeeTaskStarting()
        {
            (_playerRecyclerView.GetAdapter() as BookingEntryAdapter)?.SetFeeUpdating(_selectedEntryIndex - 1);
            _saveButton.Enabled = false;
        }

        /// <summary>
        /// Hides the club progress on any outcome of the address lookup.
        /// </summary>
        private void OnClubAddressTaskCompleted()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            SetClubAddressProgressBarVisibility(false);
        }

        private void OnClubAddressTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            _errorSnackbar = Snackbar.Make(View, Resource.String.booking_clubAddressError, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnClubAddressTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowNetworkError(callback);
        }

        /// <summary>
        /// Nothing is shown until an address exists; the address lines are joined with ", ", so
        /// ["A", "B"] becomes "A, B".
        /// </summary>
        private void OnClubAddressTaskResult()
        {
            if (!IsAdded || IsDetached  || _workerFragment.ClubAddress == null)
            {
                return;
            }
            _clubAddressTextView.Text = string.Join(", ", _workerFragment.ClubAddress.AddressLines);
            _clubNameTextView.Text = _workerFragment.ClubAddress.Club.Name;
        }

        /// <summary>
        /// The club progress is only shown when there is no cached address to display.
        /// </summary>
        private void OnClubAddressTaskStarting()
        {
            if (_workerFragment.ClubAddress == null)
            {
                SetClubAddressProgressBarVisibility(true);
            }
        }

        /// <summary>
        /// Booking completion finished on any outcome: hides the full-screen progress and brings
        /// the action and fee views back.
        /// </summary>
        private void OnCompleteBookingTaskCompleted()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            HideBookingProgress();
        }

        /// <summary>
        /// Generic failure dialog for any completion error other than cancellation, login or
        /// unreachable service.
        /// </summary>
        private void OnCompleteBookingTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowBookingError();
        }

        private void OnCompleteBookingTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowNetworkError(callback);
        }

        /// <summary>
        /// Handles the server's answer to completing the booking: null gives a generic error,
        /// per-entry failures go to the rows, a confirmed booking finishes the screen, and anything
        /// else shows the server's message.
        /// </summary>
        private void OnCompleteBookingTaskResult(BookingState bookingState)
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            if (bookingState == null)
            {
                ShowBookingError();
                return;
            }
            if (!ValidateEntries(bookingState.Entries))
            {
                return;
            }

            if (bookingState.Confirmed)
            {
                SetResultAndFinish();
            }
            else
            {
                new AlertDialogFragment()
                    .SetTitle(Resource.String.booking_bookingFailDialogTitle)
                    .SetMessage(bookingState.Message)
                    .SetPositiveButton(Android.Resource.String.Ok)
                    .Show(FragmentManager, BookingAlertDialogTag);
            }
        }

        /// <summary>
        /// Shows the full-screen progress with the booking message while completion runs.
        /// </summary>
        private void OnCompleteBookingTaskStarting()
        {
            ShowBookingProgress(Resource.String.booking_bookingProgress);
        }

        /// <summary>
        /// The timeslot is locked: a non-cancelable dialog sends the user back. The dialog is held
        /// by the worker while the activity reports saved state, because a fragment transaction
        /// after state is saved is not allowed, and OnResume shows it later.
        /// </summary>
        private void OnTimeslotTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            var baseActivity = (BaseActivity)Activity;
            var dialog = new AlertDialogFragment
            {
                Cancelable = false
            }
            .SetTitle(Resource.String.errorDialog_title)
            .SetMessage(Resource.String.booking_timeslotLocked)
            .SetPositiveButton(Android.Resource.String.Ok)
            .SetHandler((sender, e) => Activity.OnBackPressed());

            if (baseActivity.HasSavedInstanceState)
            {
                _workerFragment.SetPendingDialog(dialog, TimeslotAlertDialogTag);
            }
            else
            {
                dialog.Show(FragmentManager, TimeslotAlertDialogTag);
            }
        }

        /// <summary>
        /// Any other timeslot failure shows its message in a dialog with no title.
        /// </summary>
        private void OnTimeslotTaskError(Exception ex)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowBookingError(ex.Message, -1);
        }

        private void OnTimeslotTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowNetworkError(callback);
        }

        /// <summary>
        /// A loaded timeslot fills the hole choice and the player list, then starts the first fee
        /// calculation.
        /// </summary>
        private async void OnTimeslotTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            SetHoleData();
            SetBookingData();

            await _workerFragment.CalculateBookingFeeAsync();
        }

        /// <summary>
        /// Hides the content behind the full-screen progress while the timeslot loads.
        /// </summary>
        private void OnTimeslotTaskStarting()
        {
            SetBookingProgressBarVisibility(true);
        }

        private void OnSaveBookingTaskCompleted()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            HideBookingProgress();
        }

        /// <summary>
        /// Booking-limit and player-not-allowed errors show the server message under the default
        /// title; other save errors show the generic dialog.
        /// </summary>
        private void OnSaveBookingTaskError(Exception ex)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            if (ex is BookingLimitExceededException)
            {
                ShowBookingError(ex.Message);
                return;
            }
            if (ex is PlayerNotAllowedException)
            {
                ShowBookingError(ex.Message);
                return;
            }
            ShowBookingError();
        }

        private void OnSaveBookingTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }
            ShowNetworkError(callback);
        }

        /// <summary>
        /// Handles the save result. A null state or per-entry failures stop here; a booking with no
        /// payment required finishes the screen; otherwise the payment flow starts, but only if at
        /// least one entry is booked.
        /// </summary>
        private void OnSaveBookingTaskResult()
        {
            if (!IsAdded || IsDetached)
            {
                return;
            }
            if (_workerFragment.BookingState == null)
            {
                ShowBookingError();
                return;
            }
            if (!ValidateEntries(_workerFragment.BookingState.Entries))
            {
                return;
            }
            if (_workerFragment.BookingState.IsPaymentRequired)
            {
                if (_workerFragment.Booking.Entries.Count == 0 || _workerFragment.Booking.Entries.All(e => !e.Booked))
                {
                    new AlertDialogFragment()
                        .SetMessage(Resource.String.booking_noPlayerSelectedMessage)
                        .SetPositiveButton(Android.Resource.String.Ok)
                        .Show(FragmentManager, BookingAlertDialogTag);
                }
                else
                {
                    // The ticket returned by the save is kept on the booking, and the booking's
                    // fields are copied onto BookingState so the payment screen and completion get
                    // the full booking.
                    _workerFragment.Booking.TicketId = _workerFragment.BookingState.TicketId;

                    _workerFragment.BookingState.ClubId = _workerFragment.Booking.ClubId;
                    _workerFragment.BookingState.CourseName = _workerFragment.Booking.CourseName;
                    _workerFragment.BookingState.Date = _workerFragment.Booking.Date;
                    _workerFragment.BookingState.Entries = _workerFragment.Booking.Entries;
                    _workerFragment.BookingState.IsNineHole = _workerFragment.Booking.IsNineHole;
                    _workerFragment.BookingState.MaxPlayerCount = _workerFragment.Booking.MaxPlayerCount;
                    _workerFragment.BookingState.StartTee = _workerFragment.Booking.StartTee;
                    _workerFragment.BookingState.TimeslotId = _workerFragment.Booking.TimeslotId;

                    // With a stored card, a dialog offers that card, which completes the booking
                    // with no payment URL, or a new payment method; without one the payment screen
                    // opens directly.
                    if (_workerFragment.BookingState.PaymentCard != null)
                    {
                        PaymentMethodsDialogFragment
                            .Create(_workerFragment.BookingState.PaymentCard)
                            .SetHandler(StartNewPaymentMethodActivity)
                            .SetSelectionHandler(async () => await _workerFragment.CompleteBookingAsync(null))
                            .Show(FragmentManager, PaymentOptionsDialogTag);
                    }
                    else
                    {
                        StartNewPaymentMethodActivity();
                    }
                }
            }
            else
            {
                SetResultAndFinish();
            }
        }

        /// <summary>
        /// A total of 0 or less shows the confirm message; a positive total shows the save message.
        /// </summary>
        private void OnSaveBookingTaskStarting()
        {
            ShowBookingProgress(_workerFragment.TotalFee <= 0 ? Resource.String.booking_confirmProgress : Resource.String.booking_saveProgress);
        }

        #endregion

        #endregion

        #region nested types

        /// <summary>
        /// Holds the booking data and runs the service calls for the parent. Each call skips or
        /// cancels a running one, signals Starting, runs on the thread pool, sends cancellation
        /// silently away and login errors to SecurityManager with a retry, and sends other errors
        /// to the parent. In finally it clears its token source and signals Completed; Result
        /// follows only on success.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            #region fields

            private Task<BookingFee> _bookingFeeTask;
            private CancellationTokenSource _bookingFeeTaskCancellation;
            private Task<ClubAddress> _clubAddressTask;
            private CancellationTokenSource _clubAddressTaskCancellation;
            private Task<BookingState> _completeBookingTask;
            private CancellationTokenSource _completeBookingTaskCancellation;
            private Task<BookingState> _saveBookingTask;
            private CancellationTokenSource _saveBookingTaskCancellation;
            private Task<Timeslot> _timeslotTask;
            private CancellationTokenSource _timeslotTaskCancellation;

            #endregion

            #region properties

            #region task state

            /// <summary>
            /// False when no fee task has run yet or the last one has finished.
            /// </summary>
            public bool IsBookingFeeTaskRunning => _bookingFeeTask?.IsCompleted == false;

            /// <summary>
            /// True when the loaded timeslot carries a ticket id, meaning an existing booking is
            /// being changed; set in UpdateBooking.
            /// </summary>
            public bool IsBookingUpdating { get; private set; }

            #endregion

            #region data

            public Booking Booking { get; private set; }

            public BookingFee BookingFee { get; private set; }

            public BookingState BookingState { get; private set; }

            public bool CanChangeHoles { get; private set; }

            public ClubAddress ClubAddress { get; private set; }

            /// <summary>
            /// Server error text keyed by one-based entry index, kept here so the errors survive
            /// recreation of the parent.
            /// </summary>
            public IDictionary<int, string> ErrorMessages { get; set; }

            /// <summary>
            /// An unsaved entry removed by swipe, kept here until undone or made final so undo
            /// still works after recreation.
            /// </summary>
            public BookingEntry LastRemovedBookingEntry { get; set; }

            public ITeeBookingService TeeBookingService { get; set; }

            public Timeslot Timeslot { get; private set; }

            /// <summary>
            /// Booking fee plus the sum of Amount times Quantity over fee entries, minus the amount
            /// already paid, with null parts counted as 0. For example, Fee 5, entries 2×20 and
            /// 1×10 and PaidFee 30 give 25. It is 0 until a fee with entries exists.
            /// </summary>
            public float TotalFee
            {
                get
                {
                    if (BookingFee?.Entries != null)
                    {
                        return (BookingFee.Fee ?? default(float))
                             + BookingFee.Entries.Sum(e => e.Amount * e.Quantity)
                             - (BookingFee.PaidFee ?? default(float));
                    }
                    return default(float);
                }
            }

            /// <summary>
            /// Hides the base property and returns null when the parent is not a
            /// MemberBookingFragment, so every callback below is called with ?.
            /// </summary>
            private MemberBookingFragment ParentFragment => base.ParentFragment as MemberBookingFragment;

            #endregion

            #endregion

            #region methods

            /// <summary>
            /// RetainInstance keeps this fragment and its tasks alive across configuration changes;
            /// the booking comes from the activity's Intent, together with any club address cached
            /// there by an earlier lookup.
            /// </summary>
            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                RetainInstance = true;

                Booking = JsonConvert.DeserializeObject<Booking>(Activity.Intent.GetStringExtra(IntentConstants.Booking));
                var clubAddressJson = Activity.Intent.GetStringExtra(IntentConstants.ClubAddress);

                if (clubAddressJson != null)
                {
                    ClubAddress = JsonConvert.DeserializeObject<ClubAddress>(clubAddressJson);
                }
            }

            /// <summary>
            /// Cancels any running request and then releases the club's timeslot locks; cancelling
            /// a null source is skipped by ?.
            /// </summary>
            public override async void OnDestroy()
            {
                base.OnDestroy();
                _bookingFeeTaskCancellation?.Cancel();
                _clubAddressTaskCancellation?.Cancel();
                _completeBookingTaskCancellation?.Cancel();
                _saveBookingTaskCancellation?.Cancel();
                _timeslotTaskCancellation?.Cancel();

                await UnlockTimeslotsAsync();
            }

            /// <summary>
            /// Unlike the other calls, a running fee calculation is cancelled and replaced, so the
            /// fee always matches the latest edit.
            /// </summary>
            public async Task CalculateBookingFeeAsync()
            {
                if (_bookingFeeTask?.IsCompleted == false)
                {
                    _bookingFeeTaskCancellation?.Cancel();
                }
                // A local copy of the token source lets finally tell whether a newer call has
                // replaced it. If call A is cancelled by call B, A's finally sees B's source in
                // the field and leaves it alone.
                var bookingFeeTaskCancellation = _bookingFeeTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnBookingFeeTaskStarting();

                try
                {
                    // The task is stored before awaiting so IsBookingFeeTaskRunning reflects it;
                    // Task.Run unwraps the service's inner Task.
                    BookingFee = await (_bookingFeeTask = Task.Run(() =>
                    {
                        return TeeBookingService.CalculateBookingFeeAsync(Booking, bookingFeeTaskCancellation.Token);
                    }));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // Login is required, and the same calculation is passed along as the action to
                    // run again.
                    SecurityManager.RequireLogin(async () => await CalculateBookingFeeAsync());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnBookingFeeTaskError(async () => await CalculateBookingFeeAsync());
                    return;
                }
                catch (Exception ex)
                {
                    ParentFragment?.OnBookingFeeTaskError(ex);
                    return;
                }
                finally
                {
                    if (bookingFeeTaskCancellation == _bookingFeeTaskCancellation)
                    {
                        _bookingFeeTaskCancellation = null;
                    }
                    bookingFeeTaskCancellation.Dispose();

                    // Runs for every outcome, including cancellation, so the parent's progress and
                    // save button are reset.
                    ParentFragment?.OnBookingFeeTaskCompleted();
                }
                ParentFragment?.OnBookingFeeTaskResult();
            }

            /// <summary>
            /// A second call while completion is running returns at once, so a booking cannot be
            /// submitted twice. It reads BookingState.Signature, so a save must have set
            /// BookingState first; paymentUrl is null when the stored card is chosen.
            /// </summary>
            public async Task CompleteBookingAsync(string paymentUrl)
            {
                if (_completeBookingTask?.IsCompleted == false)
                {
                    return;
                }
                var completeBookingTaskCancellation = _completeBookingTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnCompleteBookingTaskStarting();

                BookingState bookingState;
                try
                {
                    bookingState = await (_completeBookingTask = Task.Run(() =>
                    {
                        return TeeBookingService.SaveBookingAsync(Booking, paymentUrl, BookingState.Signature,
                            completeBookingTaskCancellation.Token);
                    }));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await CompleteBookingAsync(paymentUrl));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnCompleteBookingTaskError(async () => await CompleteBookingAsync(paymentUrl));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnCompleteBookingTaskError();
                    return;
                }
                finally
                {
                    if (completeBookingTaskCancellation == _completeBookingTaskCancellation)
                    {
                        _completeBookingTaskCancellation = null;
                    }
                    completeBookingTaskCancellation.Dispose();

                    ParentFragment?.OnCompleteBookingTaskCompleted();
                }
                ParentFragment?.OnCompleteBookingTaskResult(bookingState);
            }

            /// <summary>
            /// A call while a lookup is running is ignored; location may be null, and then no
            /// coordinates are sent.
            /// </summary>
            public async Task GetClubAddressAsync(Location location)
            {
                if (_clubAddressTask?.IsCompleted == false)
                {
                    return;
                }
                var clubAddressTaskCancellation = _clubAddressTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnClubAddressTaskStarting();

                try
                {
                    ClubAddress = await (_clubAddressTask = Task.Run(() =>
                    {
                        return TeeBookingService.GetClubAddressAsync(Booking.ClubId, location?.Latitude, location?.Longitude,
                            clubAddressTaskCancellation.Token);
                    }));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await GetClubAddressAsync(location));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnClubAddressTaskError(async () => await GetClubAddressAsync(location));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnClubAddressTaskError();
                    return;
                }
                finally
                {
                    if (clubAddressTaskCancellation == _clubAddressTaskCancellation)
                    {
                        _clubAddressTaskCancellation = null;
                    }
                    clubAddressTaskCancellation.Dispose();

                    ParentFragment?.OnClubAddressTaskCompleted();
                }
                ParentFragment?.OnClubAddressTaskResult();

                // Caches the address on the activity's Intent, where a newly created worker reads
                // it in OnCreate instead of looking it up again.
                Activity?.Intent.PutExtra(IntentConstants.ClubAddress, JsonConvert.SerializeObject(ClubAddress));
            }

            /// <summary>
            /// Loads the timeslot for the booking's timeslot id; a lock failure has its own
            /// handler, and no Completed callback is sent.
            /// </summary>
            public async Task GetTimeslotAsync()
            {
                if (_timeslotTask?.IsCompleted == false)
                {
                    return;
                }
                var timeslotTaskCancellation = _timeslotTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnTimeslotTaskStarting();

                try
                {
                    Timeslot = await (_timeslotTask = Task.Run(() =>
                    {
                        return TeeBookingService.GetTimeslotAsync(Booking.TimeslotId, null, timeslotTaskCancellation.Token);
                    }));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await GetTimeslotAsync());
                    return;
                }
                catch (TimeslotLockException)
                {
                    ParentFragment?.OnTimeslotTaskError();
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnTimeslotTaskError(async () => await GetTimeslotAsync());
                    return;
                }
                catch (Exception ex)
                {
                    ParentFragment?.OnTimeslotTaskError(ex);
                    return;
                }
                finally
                {
                    if (timeslotTaskCancellation == _timeslotTaskCancellation)
                    {
                        _timeslotTaskCancellation = null;
                    }
                    timeslotTaskCancellation.Dispose();
                }
                // Only a non-null timeslot is merged into the booking and reported to the parent.
                if (Timeslot != null)
                {
                    UpdateBooking();
                    ParentFragment?.OnTimeslotTaskResult();
                }
            }

            /// <summary>
            /// Saves the booking, and the resulting state decides in the parent between finishing
            /// and paying; a call while a save is running is ignored.
            /// </summary>
            public async Task SaveBookingAsync()
            {
                if (_saveBookingTask?.IsCompleted == false)
                {
                    return;
                }
                var saveBookingTaskCancellation = _saveBookingTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnSaveBookingTaskStarting();

                try
                {
                    BookingState = await (_saveBookingTask = Task.Run(() =>
                    {
                        return TeeBookingService.SaveBookingAsync(Booking, true, saveBookingTaskCancellation.Token);
                    }));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await SaveBookingAsync());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnSaveBookingTaskError(async () => await SaveBookingAsync());
                    return;
                }
                catch (Exception ex)
                {
                    ParentFragment?.OnSaveBookingTaskError(ex);
                    return;
                }
                finally
                {
                    if (saveBookingTaskCancellation == _saveBookingTaskCancellation)
                    {
                        _saveBookingTaskCancellation = null;
                    }
                    saveBookingTaskCancellation.Dispose();

                    ParentFragment?.OnSaveBookingTaskCompleted();
                }
                ParentFragment?.OnSaveBookingTaskResult();
            }

            /// <summary>
            /// Releases the club's timeslot locks while the fragment is destroyed. It has no token
            /// of its own, so it is not stopped by the cancellations in OnDestroy; failures other
            /// than login are ignored.
            /// </summary>
            private async Task UnlockTimeslotsAsync()
            {
                try
                {
                    await Task.Run(() =>
                    {
                        return TeeBookingService.UnlockTimeslotsAsync(Booking.ClubId, null, CancellationToken.None);
                    });
                }
                catch (OperationCanceledException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await UnlockTimeslotsAsync());
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Merges a loaded timeslot into the booking: every returned entry counts as booked and
            /// replaces the booking's entries, with an empty list when none are returned; a ticket
            /// id marks the booking as an update.
            /// </summary>
            private void UpdateBooking()
            {
                if (Timeslot.Entries != null)
                {
                    foreach (var entry in Timeslot.Entries)
                    {
                        entry.Booked = true;
                    }
                }

                Booking.Entries = Timeslot.Entries ?? new List<BookingEntry>();
                Booking.TicketId = Timeslot.TicketId;

                if ((IsBookingUpdating = Booking.TicketId != null))
                {
                    // For an update, a hole setting shared by all editable entries becomes the
                    // booking's setting. Mixed values such as [true, false] leave it unchanged; no
                    // editable entries make it null.
                    var entries = Booking.Entries.Where(e => e.IsEditable).ToList();

                    var isNineHole = entries.FirstOrDefault()?.IsNineHole;
                    if (entries.All(e => e.IsNineHole == isNineHole))
                    {
                        Booking.IsNineHole = isNineHole;
                    }
                    // Holes can only be changed when no setting was fixed; the home club's
                    // nine-hole preference then fills in the default.
                    CanChangeHoles = Booking.IsNineHole == null;
                    Booking.IsNineHole = Booking.IsNineHole
                        ?? SecurityManager.User.Profile.Clubs?.FirstOrDefault(c => c.IsHomeClub == true)?.IsNineHole;
                }
                else
                {
                    CanChangeHoles = Booking.IsNineHole == null;
                    Booking.IsNineHole = Booking.IsNineHole
                        ?? SecurityManager.User.Profile.Clubs?.FirstOrDefault(c => c.IsHomeClub == true)?.IsNineHole;

                    // For a new booking, the signed-in user, identified by the passportId claim,
                    // is added to the first free slot unless already present. With 4 slots and
                    // entries at 1 and 3, the user goes into slot 2; if all slots are taken,
                    // nothing is added.
                    var userId = Convert.ToInt32(SecurityManager.User.FindFirst("passportId").Value);
                    if (Booking.Entries.All(e => e.PlayerId != userId))
                    {
                        for (var i = 1; i <= Booking.MaxPlayerCount; i++)
                        {
                            if (!Booking.Entries.Any(e => e.Index == i))
                            {
                                Booking.Entries.Add(new BookingEntry
                                {
                                    Booked = true,
                                    Index = i,
                                    IsEditable = true,
                                    IsNineHole = Booking.IsNineHole ?? false,
                                    IsPlayerNameAllowed = true,
                                    PlayerGender = SecurityManager.User.Profile.Gender,
                                    PlayerId = userId,
                                    PlayerName = SecurityManager.User.Profile.Name
                                });
                                // Marks the user's slot as selected in the parent, so the first
                                // fee calculation shows its spinner on that row.
                                ParentFragment?._selectedEntryIndex = i;
                                break;
                            }
                        }
                    }
                }
            }

            #endregion
        }

        #endregion
    }
}
