/*
 * Drives a screen for booking and paying green fees for a group of players. A retained, headless
 * child fragment holds the payment, the fee calculation, the club address and the booking state,
 * and runs each service call on a background task. The outer fragment binds that state to views
 * and reacts to user input. User actions such as picking a slot, swiping an entry away, changing
 * holes or saving first update the shared GreenFeePayment in the worker, then ask it to
 * recalculate or save. The worker reports back through the parent's Starting, Error, Completed and
 * Result callbacks, and most of those check that the fragment is still attached before touching
 * views. A save that needs payment leads to a payment-method activity or dialog and then to
 * CompleteBookingAsync, while location permission and a Google API connection feed the club
 * address lookup.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.LocalBroadcastManager.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.Transitions;
using Macaron.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    /// <summary>
    /// Acts as both the connection and the connection-failure listener of its own Google API
    /// client, so connecting after location permission is granted starts the club address lookup
    /// with the device's last known location.
    /// </summary>
    public class GreenFeePaymentDetailsFragment : BaseFragment, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener
    {
        /// <summary>
        /// Request codes for StartActivityForResult and RequestPermissions. OnActivityResult tells
        /// activity results apart by AddGreenFeePaymentEntryRequest, GoogleApiResolutionRequest and
        /// NewPaymentMethodRequest, so these three must stay distinct. LocationPermissionRequest
        /// shares the value 1, but permission results arrive separately in
        /// OnRequestPermissionsResult.
        /// </summary>
        private const int AddGreenFeePaymentEntryRequest = 1;
        private const string BookingAlertDialogTag = "solsavia.bookingAlertDialog";
        /// <summary>
        /// Keys for saved instance state. The visibility keys are read back in OnCreateView, and
        /// the index keys in OnViewCreated.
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
        /// Custom Snackbar duration in milliseconds, used for the undo offer right after a swipe.
        /// </summary>
        private const int UndoDuration = 7000;
        /// <summary>
        /// Tag used to find the worker again in the child fragment manager, so a recreated fragment
        /// reuses the retained worker instead of adding a second one.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";
        private Android.Widget.TextView _bookingProgressTextView;
        private Android.Widget.Button _cancelButton;
        private Android.Widget.TextView _clubAddressTextView;
        private Android.Widget.TextView _clubNameTextView;
        private Android.Widget.ProgressBar _clubProgressBar;
        private Group _contentGroup;
        private Android.Widget.TextView _dateTextView;
        private Group _feeGroup;
        private Android.Widget.TextView _feeLabelTextView;
        private Android.Widget.TextView _feeValueTextView;
        private Group _greenFeeGroup;
        private Android.Widget.TextView _greenFeeValueTextView;
        private GoogleApiClient _googleApiClient;
        private Android.Widget.RadioButton _hole9Button;
        private Android.Widget.RadioButton _hole18Button;
        private Android.Widget.RadioGroup _holeRadio;
        private Group _progressGroup;
        private AndroidX.RecyclerView.Widget.RecyclerView _playerRecyclerView;
        private Android.Widget.Button _saveButton;
        private Android.Widget.TextView _totalValueTextView;
        private Google.Android.Material.Snackbar.Snackbar _errorSnackbar;
        private Google.Android.Material.Snackbar.Snackbar _locationRationaleSnackbar;
        private Google.Android.Material.Snackbar.Snackbar _undoSnackbar;
        private WorkerFragment _workerFragment;
        /// <summary>
        /// Holds -1 when no removal is waiting for undo. Otherwise it holds the 1-based index of
        /// the entry last swiped away, kept until the user undoes it or another action commits the
        /// removal.
        /// </summary>
        private int _removedEntryIndex = -1;
        /// <summary>
        /// Holds the 1-based index of the slot last picked or swiped, or -1 when there is none.
        /// Adapter positions are 0-based, so the row at position 2 becomes index 3 here and is
        /// turned back into 2 when talking to the adapter.
        /// </summary>
        private int _selectedEntryIndex = -1;

        /// <summary>
        /// Sets the title and, on newer platforms, slide transitions. It then gates the address
        /// lookup on fine location permission. If permission is denied, it either shows an
        /// indefinite rationale snackbar whose OK action requests it, or requests it directly. If
        /// permission is granted, it connects the API client, whose OnConnected callback starts the
        /// lookup.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            Activity.SetTitle(Resource.String.greenfee_title);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                EnterTransition = new Slide((int)GravityFlags.End);
                ExitTransition = new Slide((int)GravityFlags.Start);
            }

            if (ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.AccessFineLocation) == Permission.Denied)
            {
                // The rationale is shown only when the system reports that the user declined
                // before. In that case the actual request waits until the user taps OK.
                if (ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
                {
                    _locationRationaleSnackbar = Google.Android.Material.Snackbar.Snackbar.Make(View, Resource.String.greenfee_locationRationale, Google.Android.Material.Snackbar.Snackbar.LengthIndefinite)
                        .SetAction(Android.Resource.String.Ok, view => RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest))
                        .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));
                    _locationRationaleSnackbar.Show();
                }
                else RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationPermissionRequest);
            }
            else _googleApiClient.Connect();
        }

        /// <summary>
        /// Routes each activity result by its request code. Results other than OK are ignored for
        /// all three codes, so declining the Play services resolution leaves the location-based
        /// lookup unstarted.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == AddGreenFeePaymentEntryRequest && resultCode == (int)Result.Ok)
                OnAddGreenFeePaymentEntryResult(data);
            else if (requestCode == GoogleApiResolutionRequest && resultCode == (int)Result.Ok)
                _googleApiClient.Connect();
            else if (requestCode == NewPaymentMethodRequest && resultCode == (int)Result.Ok)
                OnPaymentCompletedResult(data);
        }

        /// <summary>
        /// Builds the API client with this fragment as both listeners, then finds or creates the
        /// worker. Because the worker retains its instance, after a configuration change
        /// FindFragmentByTag returns the existing worker with its running tasks and loaded data
        /// intact.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _googleApiClient = new GoogleApiClient.Builder(Context, this, this)
                .AddApi(LocationServices.API)
                .Build();

            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                // Commit schedules the add rather than running it at once. The worker's OnCreate,
                // which loads GreenFeePayment from the intent, therefore runs when the transaction
                // executes, and every method that reads GreenFeePayment depends on that having
                // happened.
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        /// <summary>
        /// Inflates the layout, caches view references and wires the two button handlers. The
        /// recycler gets its divider and layout manager here, but its adapter is only created on
        /// the first SetBookingData call.
        /// </summary>
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.greenfee_payment_details, container, false);

            _bookingProgressTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.bookingProgressTextView);
            _cancelButton = view.FindViewById<Android.Widget.Button>(Resource.Id.cancelButton);
            _cancelButton.Click += OnCancelButtonClick;
            _clubAddressTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.clubAddressTextView);
            _clubProgressBar = view.FindViewById<Android.Widget.ProgressBar>(Resource.Id.clubProgressBar);
            _clubNameTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.clubNameTextView);
            _contentGroup = view.FindViewById<Group>(Resource.Id.contentGroup);
            _dateTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.dateTextView);
            _feeGroup = view.FindViewById<Group>(Resource.Id.feeGroup);
            _feeLabelTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.feeLabelTextView);
            _feeValueTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.feeValueTextView);
            _greenFeeGroup = view.FindViewById<Group>(Resource.Id.greenFeeGroup);
            _greenFeeValueTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.greenFeeValueTextView);

            _playerRecyclerView = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.playerRecyclerView);
            _playerRecyclerView.AddItemDecoration(new BookingEntryDividerItemDecoration(Context));
            _playerRecyclerView.SetLayoutManager(new AndroidX.RecyclerView.Widget.LinearLayoutManager(Context));

            _progressGroup = view.FindViewById<Group>(Resource.Id.progressGroup);
            _saveButton = view.FindViewById<Android.Widget.Button>(Resource.Id.saveButton);
            _saveButton.Click += OnSaveButtonClick;
            _totalValueTextView = view.FindViewById<Android.Widget.TextView>(Resource.Id.totalValueTextView);

            // After recreation, restores which progress indicator was showing. The current
            // visibility serves as the default, so a missing key leaves the view as inflated.
            if (savedInstanceState != null)
            {
                var visibility = (ViewStates)savedInstanceState.GetInt(BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
                SetBookingProgressBarVisibility(visibility == ViewStates.Visible);

                visibility = (ViewStates)savedInstanceState.GetInt(ClubProgressBarVisibilityKey, (int)_clubProgressBar.Visibility);
                SetClubAddressProgressBarVisibility(visibility == ViewStates.Visible);
            }

            return view;
        }

        /// <summary>
        /// Dismisses snackbars tied to the old view. The undo snackbar is kept while the fragment
        /// is still added. For recreation, OnSaveInstanceState has already dismissed it and stored
        /// the removed index, so OnViewCreated can show it again.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();

            _errorSnackbar?.Dismiss();
            _locationRationaleSnackbar?.Dismiss();

            if (!IsAdded)
                _undoSnackbar?.Dismiss();
        }

        /// <summary>
        /// Handles the location permission answer. On a grant, it shows the club progress bar and
        /// connects the API client so that OnConnected can supply a location.
        /// </summary>
        public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == LocationPermissionRequest)
            {
                // An empty result array means the request was interrupted, and it is treated like
                // a denial: the address is looked up without any location.
                if (grantResults?.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    SetClubAddressProgressBarVisibility(true);
                    _googleApiClient.Connect();
                }
                else await _workerFragment.GetClubAddressAsync(null);
            }
        }

        /// <summary>
        /// Lets the worker show a dialog that was queued while the activity's state was saved.
        /// OnTimeslotTaskError queues such a dialog through SetPendingDialog.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            _workerFragment.ShowPendingDialogIfAny();
        }

        /// <summary>
        /// The view may already be gone when state is saved, hence the null checks on the cached
        /// views. The removed index is stored only while the undo snackbar is showing. The snackbar
        /// is then dismissed so it does not stay attached to a view being torn down, and
        /// OnViewCreated reopens it with a short duration.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            if (_progressGroup != null) outState.PutInt(BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
            if (_clubProgressBar != null) outState.PutInt(ClubProgressBarVisibilityKey, (int)_clubProgressBar.Visibility);

            outState.PutInt(SelectedIndexKey, _selectedEntryIndex);

            if (_undoSnackbar?.IsShown == true)
            {
                outState.PutInt(RemovedIndexKey, _removedEntryIndex);
                _undoSnackbar.Dismiss();
            }
        }

        /// <summary>
        /// Rebinds the entries and fee totals from the worker each time the fragment starts,
        /// because the worker may have finished tasks while no view was attached. A fee calculation
        /// that is still running is shown as updating only when a slot was selected (index above
        /// 0).
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            SetBookingData();
            OnBookingFeeTaskResult();

            if (_workerFragment.IsBookingFeeTaskRunning && _selectedEntryIndex > 0) OnBookingFeeTaskStarting();
            if (_workerFragment.BookingFee != null) OnBookingFeeTaskResult();
        }

        /// <summary>
        /// Unregisters this fragment from the client before disconnecting, so no connection
        /// callback reaches it while it is stopped.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            _googleApiClient.UnregisterConnectionCallbacks(this);
            _googleApiClient.UnregisterConnectionFailedListener(this);
            _googleApiClient.Disconnect();
        }

        /// <summary>
        /// Restores the selected and removed indices. If a removal was still waiting for undo, the
        /// snackbar is shown again, and ShowUndoSnackbar locates the entry on its own.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            if (savedInstanceState != null)
            {
                _removedEntryIndex = savedInstanceState.GetInt(RemovedIndexKey, -1);
                _selectedEntryIndex = savedInstanceState.GetInt(SelectedIndexKey, -1);

                if (_removedEntryIndex != -1) ShowUndoSnackbar(Google.Android.Material.Snackbar.Snackbar.LengthShort, null);
            }

            // The null-conditional comparison is false when the payment or its entries are null,
            // so the save button starts hidden unless there is at least one entry.
            _saveButton.Visibility = _workerFragment.GreenFeePayment?.Entries?.Count > 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Looks up the address using the last known location only when no address is cached yet. A
        /// cached address, whether from the intent or an earlier lookup, is simply bound again.
        /// GetLastLocation may return null, and GetClubAddressAsync then sends null coordinates.
        /// </summary>
        public async void OnConnected(Bundle connectionHint)
        {
            if (_workerFragment.ClubAddress == null)
            {
                var location = LocationServices.FusedLocationApi.GetLastLocation(_googleApiClient);
                await _workerFragment.GetClubAddressAsync(location);
            }
            else OnClubAddressTaskResult();
        }

        /// <summary>
        /// If Play services offers a resolution, it is started, and OnActivityResult reconnects
        /// when it returns OK. Otherwise the address is looked up without a location, or the cached
        /// address is bound again.
        /// </summary>
        public async void OnConnectionFailed(ConnectionResult result)
        {
            if (result.HasResolution)
                result.StartResolutionForResult(Activity, GoogleApiResolutionRequest);
            else if (_workerFragment.ClubAddress == null)
                await _workerFragment.GetClubAddressAsync(null);
            else OnClubAddressTaskResult();
        }

        public void OnConnectionSuspended(int cause)
        {
        }

        #region Activity result handling

        /// <summary>
        /// Reads the chosen fee from the returned JSON and adds it as a booked entry at the
        /// selected index. IsNineHole is the inverse of the fee's eighteen-hole flag, and a missing
        /// fee name becomes an empty description. The adapter is refreshed before the
        /// recalculation, so the new row appears while its fee is being updated.
        /// </summary>
        private async void OnAddGreenFeePaymentEntryResult(Intent data)
        {
            if (data == null) return;

            var fee = JsonConvert.DeserializeObject<ClubFeeDetail>(
                data.GetStringExtra("solsavia.greenfee"));

            _workerFragment.GreenFeePayment.Entries.Add(new GreenFeePaymentEntry
            {
                Booked = true,
                ClubFeeDescription = fee.Name ?? "",
                Index = _selectedEntryIndex,
                Amount = fee.GreenFee,
                FeeId = fee.ClubFeeDetailId,
                IsNineHole = !fee.IsEighteenHoles
            });

            SetBookingData();
            await _workerFragment.CalculateClubFeesAsync();
        }

        /// <summary>
        /// Stores the signature returned by the payment screen on the booking state, where
        /// CompleteBookingAsync reads it, then completes the booking with the returned payment URL.
        /// </summary>
        private async void OnPaymentCompletedResult(Intent data)
        {
            if (data == null) return;

            _workerFragment.GreenFeePaymentState.Signature = data.GetStringExtra("solsavia.signature");

            await _workerFragment.CompleteBookingAsync(data.GetStringExtra("solsavia.url"));
        }

        #endregion

        #region User interface event handling

        /// <summary>
        /// Commits any pending removal first, because opening another screen ends the undo window.
        /// Tapping the first row selects index 1. The whole payment goes to the picker as JSON, and
        /// the chosen fee comes back in OnAddGreenFeePaymentEntryResult.
        /// </summary>
        private void OnGreenFeePaymentEntryAdapterItemClicked(object sender, GreenFeePaymentEntryAdapter.ItemClickedEventArgs e)
        {
            CommitBookingEntryRemovalIfAny();

            _selectedEntryIndex = e.Position + 1;

            var intent = new Intent(Context, typeof(AddGreenFeePaymentEntryActivity))
                .PutExtra("solsavia.greenFeePayment",
                    JsonConvert.SerializeObject(_workerFragment.GreenFeePayment));

            StartActivityForResult(intent, AddGreenFeePaymentEntryRequest);
        }

        /// <summary>
        /// Maps the swiped row to its section and then to a 1-based index. Only a booked entry at
        /// that index is removed, together with its error message, and it is kept in the worker for
        /// undo. The code expects at most one booked entry per index. The section is refreshed in
        /// every case, but the undo snackbar and the recalculation happen only when an entry was
        /// actually removed.
        /// </summary>
        private async void OnGreenFeePaymentEntryItemSwiped(object sender, GreenFeePaymentEntryItemTouchHelperCallback.GreenFeePaymentEntryItemSwipedEventArgs e)
        {
            CommitBookingEntryRemovalIfAny();

            var adapter = (GreenFeePaymentEntryAdapter)_playerRecyclerView.GetAdapter();
            var index = adapter.GetSection(e.AdapterPosition) + 1;

            var entry = _workerFragment.GreenFeePayment?.Entries?.SingleOrDefault(x => x.Index == index && x.Booked);

            if (entry != null)
            {
                _workerFragment.ErrorMessages?.Remove(index);
                _workerFragment.GreenFeePayment?.Entries?.Remove(entry);
                _workerFragment.LastRemovedBookingEntry = entry;
            }

            _selectedEntryIndex = index;
            _removedEntryIndex = index;

            adapter.NotifySectionChanged(index - 1);

            if (entry == null) return;

            ShowUndoSnackbar(UndoDuration, entry);

            await _workerFragment.CalculateClubFeesAsync();
        }

        /// <summary>
        /// Asks the user to confirm cancelling. Only the positive button of that dialog ends the
        /// screen, and it does so as a cancellation.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            new AlertDialogFragment().SetTitle(Resource.String.greenfee_cancelTitle)
                .SetMessage(Resource.String.greenfee_cancelMessage)
                .SetNegativeButton(Resource.String.global_no)
                .SetPositiveButton(Resource.String.global_yes)
                .SetHandler(OnCancellationDialogPositiveButtonClick)
                .Show(FragmentManager, CancellationAlertDialogTag);
        }

        /// <summary>
        /// Clicks on any button other than the positive one are ignored.
        /// </summary>
        private void OnCancellationDialogPositiveButtonClick(object sender, Android.Content.DialogClickEventArgs e)
        {
            if (e.Which != (int)DialogButtonType.Positive) return;

            SetResultAndFinish(true);
        }

        /// <summary>
        /// Applies the checked hole count to the payment and to every entry, so all players share
        /// it. It then clears the selection, so OnBookingFeeTaskStarting passes -2 to
        /// SetFeeUpdating instead of a row position, and recalculates the fees.
        /// </summary>
        private async void OnHoleRadioCheckedChanged(object sender, Android.Widget.RadioGroup.CheckedChangeEventArgs e)
        {
            _workerFragment.GreenFeePayment.IsNineHole = _holeRadio.CheckedRadioButtonId == _hole9Button.Id;

            foreach (var entry in _workerFragment.GreenFeePayment.Entries)
                entry.IsNineHole = _workerFragment.GreenFeePayment.IsNineHole;

            _selectedEntryIndex = -1;

            await _workerFragment.CalculateClubFeesAsync();
        }

        private async void OnSaveButtonClick(object sender, EventArgs e)
        {
            await _workerFragment.SaveBookingAsync();
        }

        #endregion

        #region User interface helper methods

        /// <summary>
        /// Makes a pending swipe removal final by dismissing the undo snackbar and forgetting the
        /// removed entry, so it can no longer be restored. Does nothing when no removal is pending.
        /// </summary>
        private void CommitBookingEntryRemovalIfAny()
        {
            if (_removedEntryIndex == -1) return;

            _undoSnackbar?.Dismiss();
            _removedEntryIndex = -1;
            _workerFragment.LastRemovedBookingEntry = null;
        }

        /// <summary>
        /// Reverses ShowBookingProgress. Only views that were made Invisible are shown again, so
        /// views hidden as Gone for other reasons stay hidden.
        /// </summary>
        private void HideBookingProgress()
        {
            _progressGroup.Visibility = ViewStates.Gone;
            _contentGroup.Visibility = ViewStates.Visible;

            if (_cancelButton.Visibility == ViewStates.Invisible) _cancelButton.Visibility = ViewStates.Visible;
            if (_feeGroup.Visibility == ViewStates.Invisible) _feeGroup.Visibility = ViewStates.Visible;
            if (_greenFeeGroup.Visibility == ViewStates.Invisible) _greenFeeGroup.Visibility = ViewStates.Visible;
            if (_saveButton.Visibility == ViewStates.Invisible) _saveButton.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Creates the adapter and the swipe helper only on the first call, with the adapter sized
        /// by the payment's maximum player count. Every call then pushes the current entries and
        /// the fee result. The swipe callback receives the entries list once, at creation.
        /// </summary>
        private void SetBookingData()
        {
            var adapter = _playerRecyclerView.GetAdapter() as GreenFeePaymentEntryAdapter;

            if (adapter == null)
            {
                adapter = new GreenFeePaymentEntryAdapter(_workerFragment.GreenFeePayment.MaxPlayerCount);
                adapter.ItemClicked += OnGreenFeePaymentEntryAdapterItemClicked;
                _playerRecyclerView.SetAdapter(adapter);

                // Dragging is disabled (0), and rows can be swiped toward either horizontal edge.
                var itemTouchCallback = new GreenFeePaymentEntryItemTouchHelperCallback(_workerFragment.GreenFeePayment.Entries, 0, ItemTouchHelper.Start | ItemTouchHelper.End);
                itemTouchCallback.GreenFeePaymentEntryItemSwiped += OnGreenFeePaymentEntryItemSwiped;
                var itemTouchHelper = new ItemTouchHelper(itemTouchCallback);
                itemTouchHelper.AttachToRecyclerView(_playerRecyclerView);
            }

            adapter.SetBookingEntries(_workerFragment.GreenFeePayment.Entries, _workerFragment.BookingFee);
        }

        /// <summary>
        /// Switches between the content and progress groups only. Unlike ShowBookingProgress, it
        /// leaves the buttons and fee groups unchanged.
        /// </summary>
        private void SetBookingProgressBarVisibility(bool visible)
        {
            _contentGroup.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
            _progressGroup.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// While loading, the club text views go Invisible rather than Gone, so the layout keeps
        /// their space.
        /// </summary>
        private void SetClubAddressProgressBarVisibility(bool visible)
        {
            _clubAddressTextView.Visibility = _clubNameTextView.Visibility = visible ? ViewStates.Invisible : ViewStates.Visible;
            _clubProgressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// When the hole count may change, checks the button that matches the payment. Otherwise it
        /// hides the other button so only the fixed choice shows. A null IsNineHole counts as 18
        /// holes. The change handler is attached after the initial Check, so setting the starting
        /// state does not itself trigger a recalculation.
        /// </summary>
        private void SetHoleData()
        {
            if (_workerFragment.CanChangeHoles)
            {
                _holeRadio.Check(_workerFragment.GreenFeePayment.IsNineHole == true ? _hole9Button.Id : _hole18Button.Id);
            }
            else
            {
                if (_workerFragment.GreenFeePayment.IsNineHole == true)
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
        /// Picks the navigation target by login state: signed-in users go to bookings and everyone
        /// else goes to clubs. The same intent is broadcast locally and set as the activity result.
        /// It carries a message resource id that tells cancellation apart from confirmation, and
        /// then the activity finishes.
        /// </summary>
        private void SetResultAndFinish(bool cancelled)
        {
            var claimsPrincipal = SecurityManager.User;
            Intent result;
            if (claimsPrincipal?.Identity?.IsAuthenticated == true)
                result = new Intent("solsavia.navigateToBookings");
            else
                result = new Intent("solsavia.navigateToClubs");
            result.PutExtra("solsavia.message", cancelled ? Resource.String.bookings_deleting : Resource.String.booking_confirmed);
            LocalBroadcastManager.GetInstance(Context).SendBroadcast(result);
            Activity.SetResult(Result.Ok, result);
            Activity.Finish();
        }

        /// <summary>
        /// A titleId of 0 (the default) gives the generic failure title, a positive id sets that
        /// title, and a negative id such as -1 leaves the dialog without a title. A null or empty
        /// message falls back to the generic failure description.
        /// </summary>
        private void ShowBookingError(string message = null, int titleId = default)
        {
            var dialog = new AlertDialogFragment().SetPositiveButton(Android.Resource.String.Ok);

            if (titleId == default)
            {
                dialog.SetTitle(Resource.String.bookingFailure);
            }
            else if (titleId > 0)
            {
                dialog.SetTitle(titleId);
            }

            if (string.IsNullOrEmpty(message))
            {
                dialog.SetMessage(Resource.String.bookingFailureDescription);
            }
            else
            {
                dialog.SetMessage(message);
            }

            dialog.Show(FragmentManager, BookingAlertDialogTag);
        }

        /// <summary>
        /// Swaps the content for the progress group and shows the given message. Buttons and fee
        /// groups become Invisible only if they were Visible, which marks exactly the views that
        /// HideBookingProgress later restores.
        /// </summary>
        private void ShowBookingProgress(int messageId)
        {
            _progressGroup.Visibility = ViewStates.Visible;
            _contentGroup.Visibility = ViewStates.Gone;

            if (_cancelButton.Visibility == ViewStates.Visible) _cancelButton.Visibility = ViewStates.Invisible;
            if (_feeGroup.Visibility == ViewStates.Visible) _feeGroup.Visibility = ViewStates.Invisible;
            if (_greenFeeGroup.Visibility == ViewStates.Visible) _greenFeeGroup.Visibility = ViewStates.Invisible;
            if (_saveButton.Visibility == ViewStates.Visible) _saveButton.Visibility = ViewStates.Invisible;

            _bookingProgressTextView.SetText(messageId);
        }

        /// <summary>
        /// Chooses between the connection-error and connection-unavailable messages from the
        /// activity's IsConnected flag. The snackbar action runs the callback, which each worker
        /// operation passes as a retry of itself.
        /// </summary>
        private void ShowNetworkError(Action callback)
        {
            var messageId = ((BaseActivity)Activity).IsConnected ? Resource.String.global_connectionError : Resource.String.global_connectionUnavailable;

            _errorSnackbar = Google.Android.Material.Snackbar.Snackbar.Make(View, messageId, Google.Android.Material.Snackbar.Snackbar.LengthLong)
                .SetAction(Resource.String.global_seeDetails, view => callback.Invoke())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Without an entry, as after recreation, the method uses the worker's remembered removed
        /// entry first. Failing that, it takes the booked entry at the removed index. The message
        /// is formatted with the entry's 1-based index, so the third row reads 3.
        /// </summary>
        private void ShowUndoSnackbar(int duration, GreenFeePaymentEntry entry)
        {
            if (entry == null)
            {
                entry = _workerFragment.LastRemovedBookingEntry ?? _workerFragment.GreenFeePayment?.Entries
                    ?.SingleOrDefault(e => e.Index == _removedEntryIndex && e.Booked);
            }

            var index = entry.Index;

            _undoSnackbar = Google.Android.Material.Snackbar.Snackbar.Make(View, GetString(Resource.String.greenfee_removePlayerMessage, index), duration)
                .SetAction(Resource.String.global_undo, view => UndoBookingEntryRemoval())
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorAccent));
            _undoSnackbar.Show();
        }

        /// <summary>
        /// Passes the unattended green fee payment type and the current booking state as JSON. The
        /// result returns through OnActivityResult to OnPaymentCompletedResult.
        /// </summary>
        private void StartNewPaymentMethodActivity()
        {
            var intent = new Intent(Context, typeof(NewPaymentMethodActivity))
                .PutExtra("solsavia.feePaymentType", (int)FeePaymentType.UnattendedGreenFeePayments)
                .PutExtra("solsavia.greenfeepaymentState",
                    JsonConvert.SerializeObject(_workerFragment.GreenFeePaymentState));

            StartActivityForResult(intent, NewPaymentMethodRequest);
        }

        /// <summary>
        /// Restores a swiped entry. If the worker still holds it, it is added back; otherwise the
        /// entry at the removed index, which must be exactly one, is marked booked again. The
        /// adapter section at index minus 1 is then refreshed, the pending state cleared and the
        /// fees recalculated.
        /// </summary>
        private async void UndoBookingEntryRemoval()
        {
            if (_removedEntryIndex == -1) return;

            if (_workerFragment.LastRemovedBookingEntry == null)
                _workerFragment.GreenFeePayment.Entries.Single(e => e.Index == _removedEntryIndex).Booked = true;
            else _workerFragment.GreenFeePayment.Entries.Add(_workerFragment.LastRemovedBookingEntry);

            ((GreenFeePaymentEntryAdapter)_playerRecyclerView.GetAdapter()).NotifySectionChanged(_removedEntryIndex - 1);

            _removedEntryIndex = -1;
            _workerFragment.LastRemovedBookingEntry = null;

            await _workerFragment.CalculateClubFeesAsync();
        }

        /// <summary>
        /// Rebuilds ErrorMessages from scratch, keyed by entry index, from entries that carry a
        /// fail reason, and passes them to the adapter. Returns true when there are no such entries
        /// or the list is null. In that case ErrorMessages is left empty and the adapter is not
        /// told.
        /// </summary>
        private bool ValidateEntries(IEnumerable<GreenFeePaymentEntry> entries)
        {
            var errorEntries = entries?.Where(e => e.FailReason != null).ToList();

            _workerFragment.ErrorMessages = new Dictionary<int, string>();

            if (errorEntries?.Count > 0)
            {
                foreach (var entry in errorEntries)
                    if (entry.FailReason != null) _workerFragment.ErrorMessages[entry.Index] = entry.FailReason;

                ((GreenFeePaymentEntryAdapter)_playerRecyclerView.GetAdapter()).SetErrorMessages(_workerFragment.ErrorMessages);

                return false;
            }
            else return true;
        }

        #endregion

        #region Fragment handling background tasks

        /// <summary>
        /// Runs from the worker's finally block, so it also runs after errors and cancellation.
        /// That re-enables saving and hides the progress in every case.
        /// </summary>
        private void OnBookingFeeTaskCompleted()
        {
            if (!IsAdded || IsDetached) return;

            SetBookingData();

            _saveButton.Enabled = true;
            SetBookingProgressBarVisibility(false);
        }

        /// <summary>
        /// A player-not-allowed error shows its message in a dialog without a title (-1). Any other
        /// error gets a short snackbar. Like the other error callbacks, it also stays quiet while
        /// the fragment is hidden.
        /// </summary>
        private void OnBookingFeeTaskError(Exception ex)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            if (ex is PlayerNotAllowedException)
            {
                ShowBookingError(ex.Message, -1);
            }
            else
            {
                _errorSnackbar = Google.Android.Material.Snackbar.Snackbar.Make(View, Resource.String.greenfee_loadFeeError, Google.Android.Material.Snackbar.Snackbar.LengthShort);
                _errorSnackbar.Show();
            }
        }

        private void OnBookingFeeTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            ShowNetworkError(callback);
        }

        /// <summary>
        /// A zero total hides the fee groups and the save button and shows cancel; any other total
        /// does the reverse. A negative total is a refund shown as its absolute value, with 0 as
        /// the total. For example, fee 20, entries 30 and paid 80 give TotalFee -30, so the fee
        /// line shows refund 30. A positive total puts the booking fee alone on the fee line.
        /// </summary>
        private void OnBookingFeeTaskResult()
        {
            if (!IsAdded || IsDetached) return;

            _feeGroup.Visibility =
                _greenFeeGroup.Visibility = _workerFragment.TotalFee == 0 ? ViewStates.Gone : ViewStates.Visible;
            _saveButton.Visibility = _feeGroup.Visibility;
            _cancelButton.Visibility = _feeGroup.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;
            var feeIsNegative = _workerFragment.TotalFee < 0;
            _saveButton.SetText(_feeGroup.Visibility == ViewStates.Gone ? Resource.String.greenfee_bookNowButton : Resource.String.append_arrow);

            // Past this point TotalFee is non-zero, which requires BookingFee to be set, so
            // BookingFee can be dereferenced below.
            if (_feeGroup.Visibility == ViewStates.Gone) return;

            var format = GetString(Resource.String.money_format);

            _feeLabelTextView.SetText(feeIsNegative ? Resource.String.greenfee_refund : Resource.String.greenfee_fee);
            _feeValueTextView.Text = (feeIsNegative ? Math.Abs(_workerFragment.TotalFee) : (_workerFragment.BookingFee.Fee ?? 0)).ToString(format);
            _totalValueTextView.Text = (feeIsNegative ? 0 : _workerFragment.TotalFee).ToString(format);

            // The already-paid row appears only while an existing booking is being updated.
            if (_workerFragment.IsBookingUpdating)
            {
                _greenFeeGroup.Visibility =
                    _greenFeeValueTextView.Visibility = ViewStates.Visible;
                _greenFeeValueTextView.Text = (_workerFragment.BookingFee.PaidFee ?? 0).ToString(format);
            }
            else _greenFeeGroup.Visibility =
                _greenFeeValueTextView.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Converts the 1-based selection to a 0-based row, marks that row as updating, and
        /// disables saving until OnBookingFeeTaskCompleted runs.
        /// </summary>
        private void OnBookingFeeTaskStarting()
        {
            (_playerRecyclerView.GetAdapter() as GreenFeePaymentEntryAdapter)?.SetFeeUpdating(_selectedEntryIndex - 1);
            _saveButton.Enabled = false;
        }

        private void OnClubAddressTaskCompleted()
        {
            if (!IsAdded || IsDetached) return;

            SetClubAddressProgressBarVisibility(false);
        }

        private void OnClubAddressTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            _errorSnackbar = Google.Android.Material.Snackbar.Snackbar.Make(View, Resource.String.clubs_locationUnavailable, Google.Android.Material.Snackbar.Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnClubAddressTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            ShowNetworkError(callback);
        }

        /// <summary>
        /// Does nothing until an address is known. Address lines are joined with a comma and a
        /// space, and the payment date is converted to a Java date for the format string.
        /// </summary>
        private void OnClubAddressTaskResult()
        {
            if (!IsAdded || IsDetached || _workerFragment.ClubAddress == null) return;

            _clubAddressTextView.Text = string.Join(", ", _workerFragment.ClubAddress.AddressLines);
            _clubNameTextView.Text = _workerFragment.ClubAddress.Club.Name;
            _dateTextView.Text = Context.GetString(Resource.String.greenfee_date, _workerFragment.GreenFeePayment.Date.ToJavaDate());
        }

        private void OnClubAddressTaskStarting()
        {
            // The progress bar appears only when no address is cached, so a refresh keeps the
            // previous address visible.
            if (_workerFragment.ClubAddress == null) SetClubAddressProgressBarVisibility(true);
        }

        private void OnCompleteBookingTaskCompleted()
        {
            if (!IsAdded || IsDetached) return;

            HideBookingProgress();
        }

        private void OnCompleteBookingTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            ShowBookingError();
        }

        private void OnCompleteBookingTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            ShowNetworkError(callback);
        }

        /// <summary>
        /// Treats a null state as failure. Entries with fail reasons are marked on their rows, and
        /// the flow stops there. Otherwise a confirmed state finishes the screen, and an
        /// unconfirmed one shows the message from the returned state.
        /// </summary>
        private void OnCompleteBookingTaskResult(GreenFeePaymentState bookingState)
        {
            if (!IsAdded || IsDetached) return;

            if (bookingState == null)
            {
                ShowBookingError();
                return;
            }

            if (!ValidateEntries(bookingState.Entries)) return;

            if (bookingState.Confirmed)
                SetResultAndFinish(false);
            else
                new AlertDialogFragment().SetTitle(Resource.String.bookingFailure).SetMessage(bookingState.Message)
                    .SetPositiveButton(Android.Resource.String.Ok).Show(FragmentManager, BookingAlertDialogTag);
        }

        private void OnCompleteBookingTaskStarting()
        {
            ShowBookingProgress(Resource.String.bookings_payment);
        }

        /// <summary>
        /// Shows a dialog that can only be closed with OK, which goes back. A dialog fragment
        /// cannot be shown once the activity's state has been saved, so in that case the dialog is
        /// handed to the worker and shown later from OnResume.
        /// </summary>
        private void OnTimeslotTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            var activity = (BaseActivity)Activity;

            var dialog = new AlertDialogFragment { Cancelable = false }
                .SetTitle(Resource.String.greenfee_servicesNoLongerAvailable)
                .SetMessage(Resource.String.greenfee_servicesNoLongerAvailableDescription)
                .SetPositiveButton(Android.Resource.String.Ok)
                .SetHandler((sender, e) => Activity.OnBackPressed());

            if (activity.HasSavedInstanceState)
            {
                _workerFragment.SetPendingDialog(dialog, TimeslotAlertDialogTag);
            }
            else dialog.Show(FragmentManager, TimeslotAlertDialogTag);
        }

        /// <summary>
        /// Binds the hole choice and entries, then recalculates the fees for them.
        /// </summary>
        private async void OnTimeslotTaskResult()
        {
            if (!IsAdded || IsDetached) return;

            SetHoleData();
            SetBookingData();

            await _workerFragment.CalculateClubFeesAsync();
        }

        private void OnTimeslotTaskStarting()
        {
            SetBookingProgressBarVisibility(true);
        }

        private void OnSaveBookingTaskCompleted()
        {
            if (!IsAdded || IsDetached) return;

            HideBookingProgress();
        }

        /// <summary>
        /// Booking-limit and player-not-allowed errors show the exception message under the default
        /// failure title. All other errors show the generic text.
        /// </summary>
        private void OnSaveBookingTaskError(Exception ex)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            if (ex is BookingLimitExceededException)
            {
                ShowBookingError(ex.Message);
            }
            else if (ex is PlayerNotAllowedException)
            {
                ShowBookingError(ex.Message);
            }
            else
            {
                ShowBookingError();
            }
        }

        private void OnSaveBookingTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            ShowNetworkError(callback);
        }

        /// <summary>
        /// A null state counts as failure, and entries with fail reasons stop the flow. When no
        /// payment is required, the screen finishes as confirmed. When payment is required but no
        /// booked entry remains, a conflict message is shown instead of continuing.
        /// </summary>
        private void OnSaveBookingTaskResult()
        {
            if (!IsAdded || IsDetached) return;

            if (_workerFragment.GreenFeePaymentState == null)
            {
                ShowBookingError();
                return;
            }

            if (!ValidateEntries(_workerFragment.GreenFeePaymentState.Entries)) return;

            if (_workerFragment.GreenFeePaymentState.IsPaymentRequired)
            {
                if (_workerFragment.GreenFeePayment.Entries.Count == 0 || _workerFragment.GreenFeePayment.Entries.All(e => !e.Booked))
                {
                    new AlertDialogFragment().SetMessage(Resource.String.greenfee_bookingConflictDescription)
                    .SetPositiveButton(Android.Resource.String.Ok).Show(FragmentManager, BookingAlertDialogTag);
                }
                else
                {
                    // Copies the payment id and the booking details into the state, because the
                    // payment screen receives only that state as JSON. Assigning Entries makes the
                    // state and the payment share the same entries object.
                    _workerFragment.GreenFeePayment.PaymentId = _workerFragment.GreenFeePaymentState.PaymentId;
                    _workerFragment.GreenFeePaymentState.ClubId = _workerFragment.GreenFeePayment.ClubId;
                    _workerFragment.GreenFeePaymentState.CourseName = _workerFragment.GreenFeePayment.CourseName;
                    _workerFragment.GreenFeePaymentState.Date = _workerFragment.GreenFeePayment.Date;
                    _workerFragment.GreenFeePaymentState.Entries = _workerFragment.GreenFeePayment.Entries;
                    _workerFragment.GreenFeePaymentState.IsNineHole = _workerFragment.GreenFeePayment.IsNineHole;
                    _workerFragment.GreenFeePaymentState.MaxPlayerCount = _workerFragment.GreenFeePayment.MaxPlayerCount;

                    // Without a stored card, the new payment method screen opens directly. With
                    // one, the options dialog lets the user pay with that card, which completes
                    // with no payment URL, or add a new method.
                    if (_workerFragment.GreenFeePaymentState.PaymentCard == null)
                    {
                        StartNewPaymentMethodActivity();
                    }
                    else
                    {
                        PaymentMethodsDialogFragment.Create(_workerFragment.GreenFeePaymentState.PaymentCard)
                            .SetHandler(StartNewPaymentMethodActivity)
                            .SetSelectionHandler(async () => await _workerFragment.CompleteBookingAsync(null))
                            .Show(FragmentManager, PaymentOptionsDialogTag);
                    }
                }
            }
            else SetResultAndFinish(false);
        }

        /// <summary>
        /// Shows a payment message when something is owed, and a booking message for a zero or
        /// negative total.
        /// </summary>
        private void OnSaveBookingTaskStarting()
        {
            ShowBookingProgress(_workerFragment.TotalFee > 0
                ? Resource.String.greenfee_payment
                : Resource.String.bookings_booking);
        }

        #endregion

        /// <summary>
        /// A headless fragment kept across configuration changes that owns the booking data and the
        /// four background operations. Each operation follows the same pattern. It ignores a call
        /// while its previous task is still running, then notifies Starting and runs the service
        /// call on the thread pool with its own cancellation source. Errors are routed to the
        /// parent, Completed always follows, and Result is sent only on success. ParentFragment is
        /// looked up on every use, so callbacks reach the current parent and are skipped when there
        /// is none.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            private Task<CalculateGreenFeePayment> _bookingFeeTask;
            private CancellationTokenSource _bookingFeeTaskCancellation;
            private Task<ClubAddress> _clubAddressTask;
            private CancellationTokenSource _clubAddressTaskCancellation;
            private Task<GreenFeePaymentState> _completeBookingTask;
            private CancellationTokenSource _completeBookingTaskCancellation;
            private Task<GreenFeePaymentState> _saveBookingTask;
            private CancellationTokenSource _saveBookingTaskCancellation;

            public GreenFeePayment GreenFeePayment { get; private set; }
            public CalculateGreenFeePayment BookingFee { get; private set; }
            public GreenFeePaymentState GreenFeePaymentState { get; private set; }
            public bool CanChangeHoles { get; private set; }
            public ClubAddress ClubAddress { get; private set; }
            public IDictionary<int, string> ErrorMessages { get; set; }
            /// <summary>
            /// False when no fee calculation has been started.
            /// </summary>
            public bool IsBookingFeeTaskRunning => _bookingFeeTask?.IsCompleted == false;
            public bool IsBookingUpdating { get; private set; }
            public GreenFeePaymentEntry LastRemovedBookingEntry { get; set; }
            public Timeslot Timeslot { get; private set; }

            /// <summary>
            /// The booking fee plus each entry's amount times its quantity, minus what was already
            /// paid. For example, fee 5, entries 2 × 40 and 1 × 25, and paid 60 give 5 + 105 − 60 =
            /// 50. The value is 0 until a calculation result with entries exists.
            /// </summary>
            public float TotalFee
            {
                get
                {
                    if (BookingFee?.Entries != null)
                    {
                        return (BookingFee.Fee ?? 0)
                             + BookingFee.Entries.Sum(e => e.Amount * e.Quantity)
                             - (BookingFee.PaidFee ?? 0);
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Hides the base ParentFragment with a typed version that is null when the parent is
            /// of any other type.
            /// </summary>
            private GreenFeePaymentDetailsFragment ParentFragment => base.ParentFragment as GreenFeePaymentDetailsFragment;

            public ITeeBookingService TeeBookingService { get; set; }

            /// <summary>
            /// Loads the payment from the activity's intent. A club address cached in the intent by
            /// an earlier lookup is reused, so OnConnected only rebinds it.
            /// </summary>
            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Keeps this instance, with its tasks and data, when the activity is recreated.
                RetainInstance = true;

                GreenFeePayment = JsonConvert.DeserializeObject<GreenFeePayment>(Activity.Intent.GetStringExtra("solsavia.greenFeePayment"));

                var clubAddress = Activity.Intent.GetStringExtra("solsavia.clubAddress");

                if (clubAddress != null)
                {
                    ClubAddress = JsonConvert.DeserializeObject<ClubAddress>(clubAddress);
                }
            }

            /// <summary>
            /// Cancels whatever is still running. With a retained instance, this happens when the
            /// activity is finally destroyed, not on a configuration change.
            /// </summary>
            public override void OnDestroy()
            {
                base.OnDestroy();

                _bookingFeeTaskCancellation?.Cancel();
                _clubAddressTaskCancellation?.Cancel();
                _completeBookingTaskCancellation?.Cancel();
                _saveBookingTaskCancellation?.Cancel();
            }

            public async Task CalculateClubFeesAsync()
            {
                // A call made while a calculation is running is dropped rather than queued.
                if (_bookingFeeTask?.IsCompleted == false) return;

                // The local copy lets the finally block clear the field only if no newer call has
                // replaced it. The using statement disposes the source when the method leaves.
                using (var bookingFeeTaskCancellation = _bookingFeeTaskCancellation = new CancellationTokenSource())
                {
                    ParentFragment?.OnBookingFeeTaskStarting();

                    try
                    {
                        _bookingFeeTask = Task.Run(() => TeeBookingService
                            .CalculatePlayerGreenFees(GreenFeePayment, bookingFeeTaskCancellation.Token));

                        BookingFee = await _bookingFeeTask;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
                    {
                        // After a successful login, the whole calculation is run again.
                        SecurityManager.RequireLogin(async () => await CalculateClubFeesAsync());
                        return;
                    }
                    catch (ServiceUnreachableException)
                    {
                        ParentFragment?.OnBookingFeeTaskError(async () => await CalculateClubFeesAsync());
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
                            _bookingFeeTaskCancellation = null;

                        ParentFragment?.OnBookingFeeTaskCompleted();
                    }

                    // Reached only on success, because every catch returns.
                    ParentFragment?.OnBookingFeeTaskResult();
                }
            }

            /// <summary>
            /// Sends the payment with the payment URL, which is null when paying with a stored
            /// card, and the signature kept on GreenFeePaymentState. The returned state is passed
            /// to OnCompleteBookingTaskResult and is not stored in the worker.
            /// </summary>
            public async Task CompleteBookingAsync(string paymentUrl)
            {
                if (_completeBookingTask?.IsCompleted == false) return;

                using (var completeBookingTaskCancellation = _completeBookingTaskCancellation = new CancellationTokenSource())
                {
                    ParentFragment?.OnCompleteBookingTaskStarting();

                    GreenFeePaymentState bookingState;

                    try
                    {
                        _completeBookingTask = Task.Run(() => TeeBookingService
                            .SaveGreenFeePaymentAsync(GreenFeePayment, paymentUrl, GreenFeePaymentState.Signature, completeBookingTaskCancellation.Token));

                        bookingState = await _completeBookingTask;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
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
                            _completeBookingTaskCancellation = null;

                        ParentFragment?.OnCompleteBookingTaskCompleted();
                    }

                    ParentFragment?.OnCompleteBookingTaskResult(bookingState);
                }
            }

            /// <summary>
            /// Looks up the address of the payment's club, sending the location's coordinates when
            /// known and nulls otherwise.
            /// </summary>
            public async Task GetClubAddressAsync(Android.Locations.Location location)
            {
                if (_clubAddressTask?.IsCompleted == false) return;

                using (var clubAddressTaskCancellation = _clubAddressTaskCancellation = new CancellationTokenSource())
                {
                    ParentFragment?.OnClubAddressTaskStarting();

                    try
                    {
                        _clubAddressTask = Task.Run(() => TeeBookingService
                            .GetClubAddressAsync(GreenFeePayment.ClubId, location?.Latitude, location?.Longitude, clubAddressTaskCancellation.Token));

                        ClubAddress = await _clubAddressTask;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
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
                            _clubAddressTaskCancellation = null;
                        ParentFragment?.OnClubAddressTaskCompleted();
                    }

                    ParentFragment?.OnClubAddressTaskResult();

                    // Caches the address as JSON in the activity's intent. The worker's OnCreate
                    // reads it from there, so a newly created worker starts with the address
                    // already known.
                    Activity?.Intent.PutExtra("solsavia.clubAddress", JsonConvert.SerializeObject(ClubAddress));
                }
            }

            /// <summary>
            /// Saves the payment and stores the returned state, which OnSaveBookingTaskResult
            /// inspects to decide whether payment is needed.
            /// </summary>
            public async Task SaveBookingAsync()
            {
                if (_saveBookingTask?.IsCompleted == false) return;

                using (var saveBookingTaskCancellation = _saveBookingTaskCancellation = new CancellationTokenSource())
                {
                    ParentFragment?.OnSaveBookingTaskStarting();

                    try
                    {
                        _saveBookingTask = Task.Run(() => TeeBookingService
                            .SaveGreenFeePaymentAsync(GreenFeePayment, true, saveBookingTaskCancellation.Token));

                        GreenFeePaymentState = await _saveBookingTask;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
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
                            _saveBookingTaskCancellation = null;

                        ParentFragment?.OnSaveBookingTaskCompleted();
                    }

                    ParentFragment?.OnSaveBookingTaskResult();
                }
            }

            /// <summary>
            /// Calls the service's timeslot unlock for the payment's club without cancellation.
            /// Every failure is ignored except an authorisation failure, which asks the user to log
            /// in and then tries again.
            /// </summary>
            private async Task UnlockTimeslotsAsync()
            {
                try
                {
                    await Task.Run(() => TeeBookingService.UnlockTimeslotsAsync(GreenFeePayment.ClubId, null, CancellationToken.None));
                }
                catch (OperationCanceledException) { }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => { await UnlockTimeslotsAsync(); });
                }
                catch (Exception) { }
            }
        }
    }
}
