/*
 * Shows the details of one green-fee payment receipt in a list, loading them through a child
 * worker fragment that sets RetainInstance. The worker reads a serialized receipt from the hosting
 * activity's intent extra, passes its id to the tee booking service on a background task, and
 * reports back through this fragment's callbacks: starting, error, completed and result. Because
 * the loaded receipt lives on the worker, OnStart can either start a fetch or just rebind what the
 * worker already holds. The progress bar, the no-data text and the error snackbars are all driven
 * from those callbacks.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    public class ReceiptDetailFragment : BaseFragment
    {
        /// <summary>
        /// Keys under which OnSaveInstanceState stores the progress bar visibility, selected
        /// position and message id, and from which OnViewStateRestored reads them back.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const string SelectedItemPositionKey = "solsavia.selectedItemPositon";
        private const string SelectedMessageIdKey = "solsavia.selectedMessageId";

        private const int PageSize = 25;

        /// <summary>
        /// Tag used to find an existing worker in the ChildFragmentManager, so that a new one is
        /// added only when none is found.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";
        private ActionMode _actionMode;

        private Snackbar _errorSnackbar;
        private TextView _noDataTextView;

        private RecyclerView _receiptDetailRecyclerView;
        private ProgressBar _progressBar;
        /// <summary>
        /// -1 means no selection; it is reset to -1 whenever there is no saved state to restore.
        /// </summary>
        private int _selectedItemPosition = -1;
        private int _selectedMessageId;
        private WorkerFragment _workerFragment;
        private FeePaymentReceipt FeePaymentReceipt { get; set; }


        /// <summary>
        /// When the fragment is hidden, this returns before setting the title or looking up the
        /// worker. Otherwise it repeats the find-or-create step from OnCreate.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            if (IsHidden)
                return;

            Activity.SetTitle(Resource.String.receipt_title);

            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            HasOptionsMenu = true;
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_receipt_detail, container, false);

            _noDataTextView = view.FindViewById<TextView>(Resource.Id.noDataTextView);

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            _receiptDetailRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.receiptDetailRecyclerView);
            _receiptDetailRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            _receiptDetailRecyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));

            return view;
        }

        /// <summary>
        /// Hiding dismisses any pending error snackbar. Showing the fragment again always reloads
        /// the receipt from the service.
        /// </summary>
        public override async void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            if (hidden)
            {
                _errorSnackbar?.Dismiss();
            }
            else
            {
                Activity.SetTitle(Resource.String.receipt_title);
                await _workerFragment.GetReceiptDetailsAsync(true);
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // The ViewStates enum is stored as its int value and cast back on restore.
            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            outState.PutInt(SelectedItemPositionKey, _selectedItemPosition);
            outState.PutInt(SelectedMessageIdKey, _selectedMessageId);
        }

        /// <summary>
        /// On a first run this fetches from the service. Otherwise it rebinds the receipt the
        /// worker already holds, with no network call.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();

            if (IsFirstRun)
                await _workerFragment.GetReceiptDetailsAsync(true);
            else
                OnFeePaymentReceiptTaskResult();
        }

        /// <summary>
        /// With no saved state, only the selection is reset. Otherwise, a missing visibility entry
        /// falls back to the progress bar's current visibility.
        /// </summary>
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);
            if (savedInstanceState == null)
            {
                _selectedItemPosition = -1;
                return;
            }

            var visibility = (Android.Views.ViewStates)savedInstanceState.GetInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            SetProgressBarVisibility(visibility == Android.Views.ViewStates.Visible);
            _selectedItemPosition = savedInstanceState.GetInt(SelectedItemPositionKey, -1);
            _selectedMessageId = savedInstanceState.GetInt(SelectedMessageIdKey, 0);
        }

        /// <summary>
        /// Reuses the adapter already attached to the list, so rebinding does not replace it. A new
        /// adapter starts with null and gets its receipt later through SetFeePaymentReceipt.
        /// </summary>
        private ReceiptDetailAdapter CreateAdapterIfNeeded()
        {
            var adapter = _receiptDetailRecyclerView.GetAdapter() as ReceiptDetailAdapter;

            if (adapter != null)
            {
                return adapter;
            }

            adapter = new ReceiptDetailAdapter(null);
            _receiptDetailRecyclerView.SetAdapter(adapter);

            return adapter;
        }

        /// <summary>
        /// Keeps the spinner and the no-data text from showing together. While loading, the text is
        /// hidden. Afterwards it is shown only if it holds text, such as the "No Data" set by the
        /// result callback.
        /// </summary>
        private void SetProgressBarVisibility(bool visible)
        {
            _progressBar.Visibility = visible ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone;

            if (visible)
                _noDataTextView.Visibility = Android.Views.ViewStates.Gone;
            else
                _noDataTextView.Visibility = string.IsNullOrEmpty(_noDataTextView.Text) ? Android.Views.ViewStates.Gone : Android.Views.ViewStates.Visible;
        }

        /// <summary>
        /// Picks the message from the activity's connectivity flag. Tapping retry runs the
        /// callback, which repeats the fetch. Skipped when the fragment is detached or hidden,
        /// since the snackbar is built on the fragment's View.
        /// </summary>
        private void ShowNetworkError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            var messageId = ((BaseActivity)Activity).IsConnected ? Resource.String.networkError : Resource.String.networkErrorInternetRequired;

            _errorSnackbar = Snackbar.Make(View, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.retry, (view) => { callback(); })
                .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.egg_white));

            _errorSnackbar.Show();
        }

        /// <summary>
        /// Called from the worker's finally block, so the spinner is hidden after every attempt,
        /// failed or cancelled ones included.
        /// </summary>
        private void OnFeePaymentReceiptTaskCompleted()
        {
            if (!IsAdded || IsDetached)
                return;

            SetProgressBarVisibility(false);
        }

        /// <summary>
        /// Used for failures other than an unreachable service. It shows a short message with no
        /// retry action.
        /// </summary>
        private void OnFeePaymentReceiptTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            _errorSnackbar = Snackbar.Make(View, Resource.String.receiptError, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Overload for an unreachable service. It passes the retry callback on to the network
        /// error snackbar.
        /// </summary>
        private void OnFeePaymentReceiptTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden)
                return;

            ShowNetworkError(callback);
        }

        #region == Callbacks ==

        /// <summary>
        /// Binds the worker's receipt to the list and shows "No Data" when the adapter reports zero
        /// items. Besides being the worker's success callback, OnStart calls it directly after a
        /// configuration change.
        /// </summary>
        private void OnFeePaymentReceiptTaskResult()
        {
            if (!IsAdded || IsDetached)
                return;

            var adapter = CreateAdapterIfNeeded();
            adapter.SetFeePaymentReceipt(_workerFragment.FeePaymentReceipt);

            if (adapter.ItemCount == 0)
            {
                _noDataTextView.Text = "No Data";
                _noDataTextView.Visibility = Android.Views.ViewStates.Visible;
            }
            else
            {
                _noDataTextView.Text = null;
                _noDataTextView.Visibility = Android.Views.ViewStates.Gone;
            }
        }

        /// <summary>
        /// The spinner appears only when no receipt is loaded yet, so a reload over existing data
        /// leaves the list visible.
        /// </summary>
        private void OnFeePaymentReceiptTaskStarting()
        {
            if (_workerFragment.FeePaymentReceipt == null)
                SetProgressBarVisibility(true);
        }

        #endregion

        /// <summary>
        /// A fragment with no view that owns the fetch and its result. It calls the outer
        /// fragment's private callbacks, which a nested class may do.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            private Task<FeePaymentReceipt> _feePaymentReceiptTask;
            private CancellationTokenSource _feePaymentReceiptTaskCancellation;
            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                RetainInstance = true;
            }

            /// <summary>
            /// Each call makes its own cancellation source and stores it in both a local and the
            /// field. The finally block runs before any of the catch returns, so the completed
            /// callback fires on every path. The result callback fires only when the await
            /// succeeds.
            /// </summary>
            public async Task GetReceiptDetailsAsync(bool reload)
            {
                var feePaymentReceiptTaskCancellation = _feePaymentReceiptTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnFeePaymentReceiptTaskStarting();

                try
                {
                    // The extra holds a JSON receipt. Only its UnattendedFeePaymentId is used, as
                    // the key for the detailed lookup.
                    var feePaymentReceiptFromIntent = JsonConvert.DeserializeObject<FeePaymentReceipt>(Activity.Intent.GetStringExtra("solsavia.greenFeePayment.receipt"));
                    _feePaymentReceiptTask = Task.Run(() => TeeBookingService.GetFeePaymentReceiptDetails(feePaymentReceiptFromIntent.UnattendedFeePaymentId, feePaymentReceiptTaskCancellation.Token));
                    FeePaymentReceipt = await _feePaymentReceiptTask;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the call quietly with no error shown.
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // After login succeeds, the same request is retried.
                    SecurityManager.RequireLogin(async () => await GetReceiptDetailsAsync(reload));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnFeePaymentReceiptTaskError(async () => await GetReceiptDetailsAsync(reload));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnFeePaymentReceiptTaskError();
                    return;
                }
                finally
                {
                    // The field is cleared only if it still holds this call's source, so that a
                    // newer call that replaced it keeps its own. The local source is disposed
                    // either way.
                    if (feePaymentReceiptTaskCancellation == _feePaymentReceiptTaskCancellation)
                        _feePaymentReceiptTaskCancellation = null;
                    feePaymentReceiptTaskCancellation.Dispose();
                    ParentFragment?.OnFeePaymentReceiptTaskCompleted();
                }

                ParentFragment?.OnFeePaymentReceiptTaskResult();
            }

            public bool IsFeePaymentReceiptTaskRunning
            {
                // True only while a task exists and has not completed. With no task, null == false
                // is false.
                get { return _feePaymentReceiptTask?.IsCompleted == false; }
            }

            public bool HasMoreNotifications { get; private set; }

            public FeePaymentReceipt FeePaymentReceipt { get; set; }

            private ReceiptDetailFragment ParentFragment
            {
                // Null when the worker is not hosted by a ReceiptDetailFragment, which is why
                // every callback is invoked with ?.
                get { return base.ParentFragment as ReceiptDetailFragment; }
            }

            public ITeeBookingService TeeBookingService { get; set; }
        }
    }
}
