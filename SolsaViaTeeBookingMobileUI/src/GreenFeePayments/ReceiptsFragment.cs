/*
 * Shows a paged list of green fee payment receipts in a RecyclerView, with the loading done by a
 * retained child worker fragment that keeps the receipts across activity recreation. The visible
 * fragment asks the worker to load in several places: on start, when it is shown again, from a
 * day-changed handler, on swipe refresh and when scrolling reaches the last row. The worker calls
 * back into the parent when a load starts, completes, returns data or fails, and the parent
 * updates the progress bar, swipe indicator, no-data text and snackbars. The worker holds the
 * receipts, the more-pages flag and the current cancellation source, and it skips a new load while
 * one is running and not cancelled. The date, location and some view states are saved to the
 * bundle and read back in OnCreate and OnCreateView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Google.Android.Material.Snackbar;
using SolsaVia.TeeBooking.Mobile.UI.Adapters;
using Microsoft.AppCenter.Analytics;
using Android.Gms.Common.Apis;
using Android.App;
using Android.Gms.Maps.Model;
using Newtonsoft.Json;
using Android.Locations;
using Android.Views;
using AndroidX.Fragment.App;
using Android.Widget;
using System.Security.Claims;
using SolsaVia.Services;
using SolsaVia.Core.Entities;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{

    public class ReceiptsFragment : BaseFragment
    {
        #region Constants

        private const int BookingRequest = 3;
        /// <summary>
        /// Bundle keys written in OnSaveInstanceState and read back in OnCreate and OnCreateView.
        /// </summary>
        private const string DateKey = "solsavia.date";
        private const int GoogleApiResolutionRequest = 1;
        private const string LocationKey = "solsavia.location";
        private const int LocationPermissionRequest = 1;
        private const int MapViewRequest = 4;
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const int SearchRequest = 2;
        private const string SwipeRefreshingKey = "solsavia.swipeRefreshing";
        /// <summary>
        /// Tag under which the worker is added to ChildFragmentManager, so OnCreate can find the
        /// retained instance after recreation instead of adding a second one.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        #endregion Constants


        #region Fields

        private RecyclerView _greenFeePaymentRecyclerView;

        private string _currentLocation;
        /// <summary>
        /// Day the list is for; it is handed to a newly created ReceiptsAdapter and saved as ticks.
        /// </summary>
        private DateTime _date;
        private Snackbar _errorSnackbar;
        private Geocoder _geocoder;
        private GoogleApiClient _googleApiClient;
        private Snackbar _locationRationaleSnackbar;
        private TextView _noDataTextView;
        private ProgressBar _progressBar;
        private LatLng _selectedCoords;
        private string _selectedLocation;
        private Region _selectedRegion;
        private SwipeRefreshLayout _swipeRefreshLayout;

        /// <summary>
        /// Owns the loaded receipts and the running load; this fragment only reads its state and
        /// reacts to its callbacks.
        /// </summary>
        private WorkerFragment _workerFragment;

        #endregion Fields


        #region Event Handlers

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Activity.SetTitle(Resource.String.menu_feepayments);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A retained worker is still registered with the child manager after recreation, so
            // reusing it keeps its receipts and any load in progress.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            if (savedInstanceState != null)
            {
                // Rebuilding from ticks keeps the exact instant, but the DateTime kind comes back
                // as Unspecified rather than the Utc of the default.
                _date = new DateTime(savedInstanceState.GetLong(DateKey));
                _selectedLocation = savedInstanceState.GetString(LocationKey);
            }
            else
            {
                _date = DateTime.UtcNow; // default to today
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_revenue, container, false);
            _noDataTextView = view.FindViewById<TextView>(Resource.Id.no_data_text_view);

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);

            _swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipe_refresh_layout);
            _swipeRefreshLayout.SetColorSchemeColors(Resources.GetIntArray(Resource.Array.swipe_refresh_colors));
            _swipeRefreshLayout.Refresh += OnSwipeRefresh;

            _greenFeePaymentRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.recycler_view);
            _greenFeePaymentRecyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
            _greenFeePaymentRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            // Wraps OnPaymentRecyclerViewScrolled so that scrolling to the end can request the
            // next page.
            _greenFeePaymentRecyclerView.AddOnScrollListener(new RecyclerViewOnScrollListener(OnPaymentRecyclerViewScrolled));

            if (savedInstanceState != null)
            {
                _swipeRefreshLayout.Refreshing = savedInstanceState.GetBoolean(SwipeRefreshingKey);

                // When the key is missing, the current visibility is used as the default.
                // SetProgressBarVisibility also clears the adapter and adjusts the no-data text,
                // so a progress bar saved as visible comes back with an empty list.
                var visibility = (ViewStates)savedInstanceState.GetInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
                SetProgressBarVisibility(visibility == ViewStates.Visible);
            }

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Snackbars are tied to this view, so they are dismissed when the view is torn down.
            _errorSnackbar?.Dismiss();
            _locationRationaleSnackbar?.Dismiss();
        }

        public override async void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            if (hidden)
            {
                _errorSnackbar?.Dismiss();
            }
            else
            {
                // The title is set again because another fragment may have changed it while this
                // one was hidden.
                Activity.SetTitle(Resource.String.menu_feepayments);

                // only show loading indicator if empty
                // typically this only happens when navigating back from a child fragment and at most 10 records are being reloaded
                await _workerFragment.GetReceiptsAsync((_workerFragment.FeePayments?.Count ?? 0) == 0);
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            if (_progressBar == null) return; // view won't be created if fragment has been hidden since previous save

            // Ticks round-trip the date exactly through a long.
            outState.PutLong(DateKey, _date.Ticks);
            outState.PutString(LocationKey, _selectedLocation);
            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
            outState.PutBoolean(SwipeRefreshingKey, _swipeRefreshLayout.Refreshing);
        }

        public override async void OnStart()
        {
            base.OnStart();

            // Always reloads the first page with the progress bar. If a load carried on after
            // OnStop and is still running uncancelled, the worker's guard makes this call return
            // without starting another.
            await _workerFragment.GetReceiptsAsync(true);
        }

        public override void OnStop()
        {
            base.OnStop();

            // Keep task running when stopped in order to continue loading remaining pages in background, 
            // especially if app is forced to stop due to memory constraints
        }

        #endregion Event Handlers


        #region Methods

        /// <summary>
        /// The extra holds a string resource id; it defaults to 0 when absent.
        /// </summary>
        private void OnBookingUpdateResult(Intent data)
        {
            Snackbar
                .Make(View, data.GetIntExtra("solsavia.message", 0), Snackbar.LengthLong)
                .Show();
        }

        private async void OnClubAdapterDayChanged(object sender, DayAdapter.DayChangedEventArgs e)
        {
            _date = e.Date;

            // Cancelling first is required: without it the worker would see a running, uncancelled
            // task and skip the reload for the new date.
            _workerFragment.CancelFeePaymentsTask();
            await _workerFragment.GetReceiptsAsync(true);
        }

        private void OnViewReceiptDetailsClicked(object sender, ReceiptsAdapter.ItemClickedEventArgs e)
        {
            // An id of zero or less is only recorded as an analytics event; navigation to the
            // details still goes ahead.
            if (e.Item.UnattendedFeePaymentId <= 0)
            {
                Analytics.TrackEvent("NoClubForTimeslot", new System.Collections.Generic.Dictionary<string, string>
                                                          {
                                                              { "Fragment", "GreenFeePaymentsFragment.OnViewReceiptDetailsClicked" },
                                                              { "Date", _date.ToShortDateString() },
                                                              { "User", SecurityManager.User.Identity.Name }
                                                          });
            }

            NavigateToReceiptDetails(e.Item);
        }

        private async void OnSwipeRefresh(object sender, EventArgs e)
        {
            // A new request would be skipped by the worker while a load runs, so the swipe
            // indicator is stopped here instead of waiting.
            if (_workerFragment.IsRunningFeePaymentsTask)
            {
                _swipeRefreshLayout.Refreshing = false;
                return;
            }

            // No progress bar is shown because the swipe indicator already shows the load;
            // OnFeePaymentsTaskCompleted clears it.
            await _workerFragment.GetReceiptsAsync(false);
        }

        private async void OnPaymentRecyclerViewScrolled(RecyclerView recyclerView, int dx, int dy)
        {
            // Don't add more items if scroll transition direction is up
            // Or if there are no more payments to add
            if (dy <= 0 || !_workerFragment.HasMorePayments) return;

            var layoutManager = (LinearLayoutManager)_greenFeePaymentRecyclerView.GetLayoutManager();
            // Loads only when the last row is visible; for example, with 10 rows the last visible
            // position must be 9. Repeated scroll events while that page loads are dropped by the
            // worker's running-task guard.
            if (layoutManager.FindLastVisibleItemPosition() == (layoutManager.ItemCount - 1))
            {
                await _workerFragment.GetReceiptsAsync(false, true);
            }
        }

        private void OnFeePaymentsTaskCompleted(bool showProgress)
        {
            // Only update the views while the fragment is attached to an activity.
            if (!IsAdded || IsDetached || _workerFragment.IsRunningFeePaymentsTask) return;

            if (showProgress) SetProgressBarVisibility(false);
            if (_swipeRefreshLayout.Refreshing) _swipeRefreshLayout.Refreshing = false;
        }

        private void OnFeePaymentsTaskError()
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            var message = Resource.String.message_greenfeepayments_loadingerror;

            // With nothing in the list the error goes into the no-data text; otherwise a snackbar
            // keeps the existing rows visible.
            if ((_greenFeePaymentRecyclerView.GetAdapter()?.ItemCount ?? 0) == 0)
            {
                _noDataTextView.SetText(message);
                _noDataTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                _errorSnackbar = Snackbar.Make(View, message, Snackbar.LengthLong);
                _errorSnackbar.Show();
            }
        }

        private void OnFeePaymentsTaskError(Action callback)
        {
            if (!IsAdded || IsDetached || IsHidden) return;

            // Picks the not-connected message when the activity reports no connection; the Retry
            // action reruns the same request through the callback.
            var message = ((BaseActivity)Activity).IsConnected
                            ? Resource.String.message_greenfeepayments_loadingerror
                            : Resource.String.message_notconnected;

            _errorSnackbar = Snackbar.Make(View, message, Snackbar.LengthLong)
                                     .SetAction(Resource.String.action_retry, view => callback())
                                     .SetActionTextColor(AndroidX.Core.Content.ContextCompat.GetColor(Context, Resource.Color.colorPrimaryDark));
            _errorSnackbar.Show();
        }

        private void OnFeePaymentsTaskResult()
        {
            // Add data to adapter if fragment is attached
            if (!IsAdded || IsDetached) return;

            // if adapter already set up, retain expanded groups
            var receiptsAdapter = _greenFeePaymentRecyclerView.GetAdapter() as ReceiptsAdapter;
            // The adapter is created and subscribed only once; later results only replace its
            // data.
            if (receiptsAdapter == null)
            {
                receiptsAdapter = new ReceiptsAdapter(_date);
                receiptsAdapter.ItemClicked += OnViewReceiptDetailsClicked;
                _greenFeePaymentRecyclerView.SetAdapter(receiptsAdapter);

                if (_currentLocation != null)
                {
                    receiptsAdapter.SetLocation(_currentLocation);
                }
            }

            // OnFeePaymentsTaskCompleted runs first and normally hides the progress bar. If it is
            // still visible because a newer load with progress is running, the adapter is given
            // null so no stale rows show.
            receiptsAdapter.SetFeePaymentReceipts(_progressBar.Visibility == ViewStates.Visible ? null : _workerFragment.FeePayments);

            if ((_workerFragment.FeePayments?.Count ?? 0) == 0)
            {
                _noDataTextView.Text = GetString(Resource.String.label_greenfeepayments_nodata);
                _noDataTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                // hide the no-data text when there are receipts to show
                _noDataTextView.Visibility = ViewStates.Gone;
            }
        }

        private void OnFeePaymentsTaskStarting(bool showProgress)
        {
            if (showProgress)
            {
                SetProgressBarVisibility(true);
            }
        }

        private void NavigateToReceiptDetails(FeePaymentReceipt receipt)
        {
            // The receipt travels as JSON in an extra, and SecondaryActivity receives the content
            // fragment's type name to show.
            var intent = new Intent(Context, typeof(SecondaryActivity))
                .PutExtra("solsavia.greenFeePayment.receipt", JsonConvert.SerializeObject(receipt))
                .PutExtra("ContentFragment", typeof(ReceiptDetailFragment).FullName);
            StartActivity(intent);
        }

        private void SetLocation(string name)
        {
            // Stores the name and passes it to the adapter if one exists yet.
            _selectedLocation = name;
            (_greenFeePaymentRecyclerView.GetAdapter() as ReceiptsAdapter)?.SetLocation(_selectedLocation);
        }

        private void SetProgressBarVisibility(bool visible)
        {
            if (visible)
            {
                (_greenFeePaymentRecyclerView.GetAdapter() as ReceiptsAdapter)?.SetFeePaymentReceipts(null);
            }

            // The no-data text is toggled only when it is not Gone: Visible becomes Invisible
            // while loading and Visible again after, while a Gone text stays Gone.
            if (_noDataTextView.Visibility != ViewStates.Gone)
            {
                _noDataTextView.Visibility = visible
                                             ? ViewStates.Invisible
                                             : ViewStates.Visible;
            }

            _progressBar.Visibility = visible
                                      ? ViewStates.Visible
                                      : ViewStates.Gone;
        }

        #endregion Methods


        /// <summary>
        /// Holds the loading state apart from the view so that it survives recreation of
        /// ReceiptsFragment.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            /// <summary>
            /// Source for the latest load; it is cleared in the finally block only if no newer load
            /// has replaced it.
            /// </summary>
            private CancellationTokenSource _feePaymentsTaskCancellation;
            /// <summary>
            /// Running load; Item1 is the page of receipts and Item2 says whether more pages exist.
            /// </summary>
            private Task<(IList<FeePaymentReceipt>, bool)> _getPaymentsTask;
            private bool _canLoadMore;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Retaining the instance keeps FeePayments and the running task across
                // configuration changes.
                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // Cancel tasks
                CancelFeePaymentsTask();
            }

            public void CancelFeePaymentsTask()
            {
                _feePaymentsTaskCancellation?.Cancel();
            }

            // Loads the first page again, or with nextPage the page after the loaded receipts.
            public async Task GetReceiptsAsync(bool showProgress, bool nextPage = false)
            {
                // Returns early while a load is incomplete and not cancelled. A cancelled or
                // finished load, or none at all, lets a new one start.
                if ((_getPaymentsTask?.IsCompleted == false)
                    && _feePaymentsTaskCancellation?.IsCancellationRequested == false) return;
                var pageSize = 10;

                // The local copy lets the finally block dispose this call's own source even if a
                // newer call has already replaced the field.
                var feePaymentsTaskCancellation = _feePaymentsTaskCancellation = new CancellationTokenSource();

                ParentFragment?.OnFeePaymentsTaskStarting(showProgress);

                try
                {
                    // For the next page it passes the UnattendedFeePaymentId of the last loaded
                    // receipt; for the first page, or when nothing is loaded, it passes null.
                    _getPaymentsTask = Task.Run(() => TeeBookingService.ListGreenFeePayments(nextPage ? FeePayments?.LastOrDefault()?.UnattendedFeePaymentId : null, pageSize, feePaymentsTaskCancellation.Token));
                    var result = await _getPaymentsTask;

                    var list = result.Item1;
                    var hasMore = result.Item2;

                    if (list != null)
                    {
                        // A first-page load replaces the list, and so does any load when nothing
                        // is held yet. A next-page load appends to the existing list in place.
                        if ((FeePayments == null) || !nextPage)
                        {
                            this.FeePayments = list;
                        }
                        else
                        {
                            ((List<FeePaymentReceipt>)this.FeePayments).AddRange(list);
                        }
                    }

                    // The more-pages flag is updated even when the list came back null.
                    this._canLoadMore = hasMore;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled load delivers no result; the finally block still reports
                    // completion.
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // Asks for a login and then reruns the same request with the same arguments.
                    SecurityManager.RequireLogin(async () => await GetReceiptsAsync(showProgress, nextPage));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    // Offers a Retry snackbar that repeats the same request.
                    ParentFragment?.OnFeePaymentsTaskError(async () => await GetReceiptsAsync(showProgress, nextPage));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnFeePaymentsTaskError();
                    return;
                }
                finally
                {
                    // A newer call may have replaced the field already; clearing it only when
                    // unchanged keeps that newer load cancellable.
                    if (feePaymentsTaskCancellation == _feePaymentsTaskCancellation)
                    {
                        _feePaymentsTaskCancellation = null;
                    }

                    feePaymentsTaskCancellation.Dispose();

                    // Completion is reported for every outcome, including cancellation and errors,
                    // and always before OnFeePaymentsTaskResult, which is reached only on success.
                    ParentFragment?.OnFeePaymentsTaskCompleted(showProgress);
                }

                ParentFragment?.OnFeePaymentsTaskResult();
            }

            public IList<FeePaymentReceipt> FeePayments
            {
                get; private set;
            }

            public bool HasMorePayments
            {
                get { return this._canLoadMore; }
            }

            public bool IsRunningFeePaymentsTask
            {
                // False before any load has started, and false once the latest task has finished,
                // whether it succeeded, failed or was cancelled.
                get { return (_getPaymentsTask?.IsCompleted == false); }
            }

            private ReceiptsFragment ParentFragment
            {
                // Null when the worker is not hosted by a ReceiptsFragment, so every callback
                // through it is skipped.
                get { return base.ParentFragment as ReceiptsFragment; }
            }

            public ITeeBookingService TeeBookingService
            {
                get; set;
            }
        }

        /// <summary>
        /// Turns RecyclerView scroll callbacks into calls to a delegate, so a fragment method can
        /// handle them.
        /// </summary>
        private class RecyclerViewOnScrollListener : RecyclerView.OnScrollListener
        {
            private readonly Action<RecyclerView, int, int> _handler;

            public RecyclerViewOnScrollListener(Action<RecyclerView, int, int> handler)
            {
                this._handler = handler;
            }

            public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
                base.OnScrolled(recyclerView, dx, dy);

                _handler?.Invoke(recyclerView, dx, dy);
            }
        }
    }
}
