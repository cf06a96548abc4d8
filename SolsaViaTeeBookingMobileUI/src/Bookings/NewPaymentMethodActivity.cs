/*
 * Shows a payment gateway page in a WebView for either a tee booking or an unattended green fee
 * payment, chosen by an int extra on the launching intent. A retained worker fragment with no view
 * holds the booking or green fee state deserialized from the intent and runs the save call on a
 * background task. It then calls back into whichever NewPaymentMethodActivity currently hosts it,
 * so the work survives the activity being recreated. When no gateway address is known yet, the
 * activity asks the worker to save on first start, and the save result loads the returned address.
 * The WebView client treats any navigation to host "localhost" as payment completion, hands the
 * signature and url back as the activity result and finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;
using Uri = Android.Net.Uri;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    [Activity(Theme = "@style/Theme.TeeBooking")]
    public class NewPaymentMethodActivity : SecondaryActivity
    {
        /// <summary>
        /// Bundle key for the progress bar's visibility, so the loading state survives recreation
        /// alongside the WebView's own saved state.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const string WorkerTag = "WorkerFragment";

        private Snackbar _errorSnackbar;
        private ViewGroup _mainLayout;
        private ProgressBar _progressBar;
        private WebView _webView;
        private PaymentWebViewClient _webViewClient;
        private WorkerFragment _workerFragment;
        private FeePaymentType _feePaymentType;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A missing extra falls back to a tee booking, matching the default the worker
            // fragment uses when it reads the same extra.
            _feePaymentType = (FeePaymentType) Intent.GetIntExtra("solsavia.feePaymentType",
                (int) FeePaymentType.TeeBooking);
            // After recreation the retained fragment is found by tag and reused with its state and
            // running task; it is only created and added when none exists yet.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetTitle(Resource.String.title_payment_method);
            SetContentView(Resource.Layout.activity_payment);
            InitializeToolbar();
            _mainLayout = FindViewById<ViewGroup>(Resource.Id.activity_payment_mainLayout);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.activity_payment_progressBar);
            _webViewClient = new PaymentWebViewClient();
            _webViewClient.PageFinished += OnWebViewClientPageFinished;
            _webViewClient.PaymentCompleted += OnWebViewClientPaymentCompleted;
            _webView = FindViewById<WebView>(Resource.Id.activity_payment_webView);
            _webView.Settings.JavaScriptEnabled = true;
#pragma warning disable 618
            _webView.SetWebViewClient(_webViewClient);
#pragma warning restore 618
            if (savedInstanceState != null)
            {
                // If the key is missing, the current visibility is kept. Passing the restored
                // value through SetProgressBarVisibilityInternal keeps the WebView's visibility
                // opposite to it.
                var progressBarVisibility = (ViewStates) savedInstanceState.GetInt(ProgressBarVisibilityKey,
                    (int) _progressBar.Visibility);
                SetProgressBarVisibilityInternal(progressBarVisibility == ViewStates.Visible);
                _webView.RestoreState(savedInstanceState);
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutInt(ProgressBarVisibilityKey, (int) _progressBar.Visibility);
            _webView.SaveState(outState);
        }

        protected override async void OnStart()
        {
            base.OnStart();
            // Only acts when IsFirstRun is true. For a tee booking without a gateway address it
            // saves first. For green fees it saves or loads depending on whether an address
            // exists. A tee booking that already has an address shows the progress bar and loads
            // it directly.
            if (IsFirstRun)
            {
                if (string.IsNullOrEmpty(_workerFragment.BookingState?.PaymentGatewayUri) &&
                    _feePaymentType == FeePaymentType.TeeBooking)
                {
                    await _workerFragment.SaveBookingAsync();
                }
                else if (_feePaymentType == FeePaymentType.UnattendedGreenFeePayments)
                {
                    if (string.IsNullOrEmpty(_workerFragment.GreenFeePaymentState?.PaymentGatewayUri))
                    {
                        await _workerFragment.SaveGreenFeePaymentAsync();
                    }
                    else
                    {
                        // Loads the already known green fee gateway address; unlike the tee
                        // booking branch, the progress bar is not shown first.
                        OnSaveBookingTaskResult();
                    }
                }
                else
                {
                    SetProgressBarVisibilityInternal(true);
                    _webView.LoadUrl(_workerFragment.BookingState.PaymentGatewayUri);
                }
            }
        }

        /// <summary>
        /// Any finished page load hides the progress bar and reveals the WebView.
        /// </summary>
        private void OnWebViewClientPageFinished(object sender, NavigationEventArgs e)
        {
            SetProgressBarVisibilityInternal(false);
        }

        /// <summary>
        /// The signature comes from the state that matches the fee type. The url is the full
        /// intercepted localhost address, including any query string the gateway appended.
        /// </summary>
        private void OnWebViewClientPaymentCompleted(object sender, NavigationEventArgs e)
        {
            var result = new Intent()
                .PutExtra("solsavia.signature",
                    _feePaymentType == FeePaymentType.TeeBooking
                        ? _workerFragment.BookingState.Signature
                        : _workerFragment.GreenFeePaymentState.Signature)
                .PutExtra("solsavia.url", e.Url);
            SetResult(Result.Ok, result);
            Finish();
        }

        /// <summary>
        /// The progress bar and the WebView are always shown exclusively: true shows the bar and
        /// removes the WebView from layout, false does the reverse.
        /// </summary>
        private void SetProgressBarVisibilityInternal(bool visible)
        {
            _webView.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OnSaveBookingTaskCompleted()
        {
        }

        /// <summary>
        /// Used for errors that offer no retry; a general error message is shown for the long
        /// duration.
        /// </summary>
        private void OnSaveBookingTaskError()
        {
            SetProgressBarVisibilityInternal(false);
            _errorSnackbar = Snackbar.Make(_mainLayout, Resource.String.message_general_error, Snackbar.LengthLong);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Retryable errors get an offline message when not connected and a general one otherwise.
        /// The retry action runs the supplied callback, which restarts the same save.
        /// </summary>
        private void OnSaveBookingTaskError(Action callback)
        {
            SetProgressBarVisibilityInternal(false);
            var messageId = IsConnected
                ? Resource.String.message_general_error
                : Resource.String.message_no_network;
            _errorSnackbar = Snackbar.Make(_mainLayout, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.common_action_retry, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(this, Resource.Color.accent));
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Called by the worker after a successful save; picks the gateway address from the state
        /// matching the fee type.
        /// </summary>
        private void OnSaveBookingTaskResult()
        {
            if (_feePaymentType == FeePaymentType.UnattendedGreenFeePayments)
            {
                _webView.LoadUrl(_workerFragment.GreenFeePaymentState.PaymentGatewayUri);
                return;
            }
            _webView.LoadUrl(_workerFragment.BookingState.PaymentGatewayUri);
        }

        private void OnSaveBookingTaskStarting()
        {
            SetProgressBarVisibilityInternal(true);
        }

        /// <summary>
        /// Fragment without a view that owns the payment state and the save tasks, and reports
        /// progress to the hosting activity through its private callbacks.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            private Task<BookingState> _saveBookingTask;
            private CancellationTokenSource _saveBookingTaskCancellation;

            private Task<GreenFeePaymentState> _saveGreenFeePaymentTask;
            private CancellationTokenSource _saveGreenFeePaymentTaskCancellation;

            public FeePaymentType FeePaymentType { get; set; }

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                // Retaining the instance keeps the tasks, cancellation sources and deserialized
                // state alive across configuration changes.
                RetainInstance = true;
                FeePaymentType = (FeePaymentType) Activity.Intent.GetIntExtra("solsavia.feePaymentType",
                    (int)FeePaymentType.TeeBooking);
                if (FeePaymentType == FeePaymentType.TeeBooking)
                {
                    // Only the state matching the fee type is deserialized; the other property
                    // stays null.
                    BookingState = JsonConvert.DeserializeObject<BookingState>(
                        Activity.Intent.GetStringExtra("solsavia.bookingState"));
                }
                if (FeePaymentType == FeePaymentType.UnattendedGreenFeePayments)
                {
                    GreenFeePaymentState = JsonConvert.DeserializeObject<GreenFeePaymentState>(
                        Activity.Intent.GetStringExtra("solsavia.greenfeepaymentState"));
                }
            }

            public override void OnDestroy()
            {
                base.OnDestroy();
                // Cancels any pending save once the fragment is really destroyed. The token
                // reaches the service call, and the resulting OperationCanceledException makes the
                // save return silently.
                _saveBookingTaskCancellation?.Cancel();
                _saveGreenFeePaymentTaskCancellation?.Cancel();
            }

            /// <summary>
            /// Runs the tee booking save off the UI thread. Starting, error, completion and result
            /// are reported to the activity in that order, and login or retry is requested where
            /// the exception type allows it.
            /// </summary>
            public async Task SaveBookingAsync()
            {
                // Starts only when there is no task yet or the last one has completed: null !=
                // false is true. A call while a save is running returns at once without awaiting
                // it.
                if (_saveBookingTask?.IsCompleted != false)
                {
                    // A local copy is kept so the finally block disposes this call's source even
                    // if a later call has replaced the field.
                    var saveBookingTaskCancellation =
                        _saveBookingTaskCancellation = new CancellationTokenSource();
                    Activity?.OnSaveBookingTaskStarting();
                    BookingState result;
                    try
                    {
                        _saveBookingTask = Task.Run(()=> TeeBookingService.SaveBookingAsync(BookingState, false, saveBookingTaskCancellation.Token));
                        result = await _saveBookingTask;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
                    {
                        // An unauthorized response defers to the login flow, passing a callback
                        // that repeats this save after login.
                        SecurityManager.RequireLogin(async () => await SaveBookingAsync());
                        return;
                    }
                    catch (ServiceUnreachableException)
                    {
                        Activity?.OnSaveBookingTaskError(async () => await SaveBookingAsync());
                        return;
                    }
                    catch (Exception)
                    {
                        Activity?.OnSaveBookingTaskError();
                        return;
                    }
                    finally
                    {
                        // The field is cleared only if it still points to this call's source, so a
                        // newer call's source is not lost.
                        if (saveBookingTaskCancellation == _saveBookingTaskCancellation)
                        {
                            _saveBookingTaskCancellation = null;
                        }
                        saveBookingTaskCancellation.Dispose();
                        Activity?.OnSaveBookingTaskCompleted();
                    }

                    // Only the gateway address and signature are copied into the existing state.
                    // With a null result the state stays unchanged, yet the activity still loads
                    // whatever address it already holds.
                    if (result != null)
                    {
                        BookingState.PaymentGatewayUri = result.PaymentGatewayUri;
                        BookingState.Signature = result.Signature;
                    }
                    Activity?.OnSaveBookingTaskResult();
                }
            }
            
            /// <summary>
            /// Mirrors SaveBookingAsync for the green fee state, with its own task and cancellation
            /// source, and reuses the same activity callbacks.
            /// </summary>
            public async Task SaveGreenFeePaymentAsync()
            {
                if (_saveGreenFeePaymentTask?.IsCompleted != false)
                {
                    var saveGreenFeePaymentTaskCancellation =
                        _saveGreenFeePaymentTaskCancellation = new CancellationTokenSource();
                    Activity?.OnSaveBookingTaskStarting();
                    GreenFeePaymentState result;
                    try
                    {
                        _saveGreenFeePaymentTask = Task.Run(()=> TeeBookingService.SaveGreenFeePaymentAsync(
                                GreenFeePaymentState, false, saveGreenFeePaymentTaskCancellation.Token));
                        result = await _saveGreenFeePaymentTask;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (SolsaVia.Services.UnauthorizedAccessException)
                    {
                        SecurityManager.RequireLogin(async () => await SaveGreenFeePaymentAsync());
                        return;
                    }
                    catch (ServiceUnreachableException)
                    {
                        Activity?.OnSaveBookingTaskError(async () => await SaveGreenFeePaymentAsync());
                        return;
                    }
                    catch (Exception)
                    {
                        Activity?.OnSaveBookingTaskError();
                        return;
                    }
                    finally
                    {
                        if (saveGreenFeePaymentTaskCancellation == _saveGreenFeePaymentTaskCancellation)
                        {
                            _saveGreenFeePaymentTaskCancellation = null;
                        }
                        saveGreenFeePaymentTaskCancellation.Dispose();
                        Activity?.OnSaveBookingTaskCompleted();
                    }

                    if (result != null)
                    {
                        GreenFeePaymentState.PaymentGatewayUri = result.PaymentGatewayUri;
                        GreenFeePaymentState.Signature = result.Signature;
                    }
                    Activity?.OnSaveBookingTaskResult();
                }
            }

            /// <summary>
            /// Must be assigned before a save runs, since the background lambdas call it directly.
            /// </summary>
            public ITeeBookingService TeeBookingService { get; set; }

            public BookingState BookingState { get; private set; }
            
            public GreenFeePaymentState GreenFeePaymentState { get; private set; }

            /// <summary>
            /// Null when the fragment is detached or hosted by another activity type; every
            /// callback uses ?. so it is skipped then.
            /// </summary>
            private NewPaymentMethodActivity Activity => base.Activity as NewPaymentMethodActivity;
        }

        /// <summary>
        /// Raises PageFinished after every load, and PaymentCompleted instead of loading when a
        /// navigation targets localhost.
        /// </summary>
        private class PaymentWebViewClient : WebViewClient
        {
            public event EventHandler<NavigationEventArgs> PageFinished;

            public event EventHandler<NavigationEventArgs> PaymentCompleted;

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                PageFinished?.Invoke(this, new NavigationEventArgs(url));
            }

            /// <summary>
            /// Both overloads, one taking the request and one taking a url string, funnel into the
            /// same host check, so interception works whichever one the WebView calls.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                return ShouldOverrideUrlLoading(request.Url);
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url) =>
                ShouldOverrideUrlLoading(Uri.Parse(url));

            private bool ShouldOverrideUrlLoading(Uri url)
            {
                var result = url.Host == "localhost";
                if (result)
                {
                    PaymentCompleted?.Invoke(this, new NavigationEventArgs(url.ToString()));
                }
                return result;
            }
        }

        /// <summary>
        /// Carries the url of a finished or intercepted navigation to the activity's handlers.
        /// </summary>
        private class NavigationEventArgs : EventArgs
        {
            public NavigationEventArgs(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }
    }
}
