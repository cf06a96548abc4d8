/*
 * Shows one message's details: the sender, and either the message text or a web page loaded from
 * its URL. A retained WorkerFragment fetches the detail through the message service. It fetches an
 * email view when the intent flags a bulk email, and a message by id otherwise. It also marks an
 * unread message read and keeps the result, so a re-created activity redisplays the detail without
 * fetching again. The worker reports progress, errors with an optional retry, and the result to
 * whichever activity is attached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using Google.Android.Material.Snackbar;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Notifications
{
    // A message's details: the message of the list (MessageId) or the email of a push (IsBulkEmail, EmailId, EmailCode),
    // shown as its text or as the page at its URL. Viewing it marks it read.
    public class NotificationDetailActivity : SecondaryActivity
    {
        private const string WorkerTag = "WorkerFragment";

        private Snackbar _errorSnackbar;
        private ViewGroup _mainLayout;
        private ProgressBar _progressBar;
        private TextView _senderTextView;
        private TextView _textView;
        private WebView _webView;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetTitle(Resource.String.title_message);
            SetContentView(Resource.Layout.activity_notification_detail);
            InitializeToolbar();
            _mainLayout = FindViewById<ViewGroup>(Resource.Id.messageDetailLayout);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.messageDetailProgressBar);
            _senderTextView = FindViewById<TextView>(Resource.Id.messageDetailSender);
            _textView = FindViewById<TextView>(Resource.Id.messageDetailText);
            _webView = FindViewById<WebView>(Resource.Id.messageDetailWebView);
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // A detail that is already loaded is redisplayed. When none is held, a fetch starts
            // only if IsFirstRun is true.
            if (_workerFragment.Detail != null)
            {
                OnDetailTaskResult();
            }
            else if (IsFirstRun)
            {
                await _workerFragment.GetDetailAsync(Intent);
            }
        }

        protected override void OnStop()
        {
            base.OnStop();

            // The error snackbar is indefinite, so it is dismissed here to keep it from outliving
            // the visible screen.
            _errorSnackbar?.Dismiss();
        }

        private void OnDetailTaskError(Action retry)
        {
            // A null retry marks a non-network failure: a generic message with no action. With a
            // retry, the message depends on connectivity.
            var messageId = retry == null ? Resource.String.message_general_error
                : IsConnected ? Resource.String.errorDialog_messageNoResponse : Resource.String.errorDialog_messageNoNetwork;

            _errorSnackbar = Snackbar.Make(_mainLayout, messageId, Snackbar.LengthIndefinite);
            if (retry != null)
            {
                _errorSnackbar.SetAction(Resource.String.action_retry, view => retry())
                    .SetActionTextColor(ContextCompat.GetColor(this, Resource.Color.accent));
            }

            _errorSnackbar.Show();
        }

        private void OnDetailTaskResult()
        {
            var detail = _workerFragment.Detail;

            _senderTextView.Text = detail.Message?.SenderName;
            // A null or empty Url means plain text is shown, and the web view stays as laid out.
            if (string.IsNullOrEmpty(detail.Url))
            {
                _textView.Text = detail.Message?.Text;
                return;
            }

            _textView.Visibility = ViewStates.Gone;
            _webView.Visibility = ViewStates.Visible;
            // A null Url means nothing is loaded yet. Skipping the load on later starts keeps the
            // page the web view already shows.
            if (_webView.Url == null)
            {
                // The address is BaseUrl and Url joined as they are, with no separator added.
                _webView.LoadUrl(detail.BaseUrl + detail.Url);
            }
        }

        private void SetProgressBarVisibilityInternal(bool visible)
        {
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        private class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _detailTaskCancellation;

            public ViewMessageDetail Detail { get; private set; }

            public IMessageService MessageService { get; set; }

            private NotificationDetailActivity ParentActivity => Activity as NotificationDetailActivity;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                _detailTaskCancellation?.Cancel();
            }

            public async Task GetDetailAsync(Intent intent)
            {
                // Only one fetch runs at a time; a second call while one runs returns at once.
                if (_detailTaskCancellation != null)
                {
                    return;
                }

                var cancellation = _detailTaskCancellation = new CancellationTokenSource();
                ParentActivity?.SetProgressBarVisibilityInternal(true);

                try
                {
                    // Missing extras default to 0. The bulk-email flag chooses between the email
                    // view and the message by id.
                    var detail = await Task.Run(() => intent.GetBooleanExtra(IntentConstants.IsBulkEmail, false)
                        ? MessageService.GetEmailViewDetails(intent.GetIntExtra(IntentConstants.EmailId, 0), intent.GetIntExtra(IntentConstants.EmailCode, 0), cancellation.Token)
                        : MessageService.GetMessageDetails(intent.GetIntExtra(IntentConstants.MessageId, 0), cancellation.Token));

                    // Only a message explicitly unread is marked; a null Message skips this. If
                    // marking fails, a catch runs and Detail is not stored.
                    if (detail.Message?.Read == false)
                    {
                        await Task.Run(() => MessageService.MarkAsReadAsync(detail.Message.Id, cancellation.Token));
                    }

                    // Detail is set only after both service calls succeed, so OnStart never sees a
                    // partial result.
                    Detail = detail;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await GetDetailAsync(intent));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    // An unreachable service offers a retry that repeats the fetch with the same
                    // intent.
                    ParentActivity?.OnDetailTaskError(async () => await GetDetailAsync(intent));
                    return;
                }
                catch (Exception)
                {
                    ParentActivity?.OnDetailTaskError(null);
                    return;
                }
                finally
                {
                    // Clearing the field unconditionally reopens the guard for the next call,
                    // including retries.
                    _detailTaskCancellation = null;
                    cancellation.Dispose();
                    ParentActivity?.SetProgressBarVisibilityInternal(false);
                }

                // This runs only on success, because every catch returns.
                ParentActivity?.OnDetailTaskResult();
            }
        }
    }
}
