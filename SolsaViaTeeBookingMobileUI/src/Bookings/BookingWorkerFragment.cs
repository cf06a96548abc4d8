using System;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using AndroidX.Core.Content;
using Google.Android.Material.Snackbar;
using SolsaVia.Services;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    // The screen that holds a BookingWorkerFragment: it is told when a call runs and how it failed.
    internal interface IBookingWorkerHost
    {
        void OnTaskError(Exception error);

        /// <summary>
        /// Called when the service is unreachable; running the action repeats the failed call.
        /// </summary>
        void OnTaskError(Action retry);

        void OnTaskRunning(bool running);
    }

    // A retained fragment that runs the service calls of its screen one at a time and survives the screen's restarts.
    internal abstract class BookingWorkerFragment : BaseFragment
    {
        /// <summary>
        /// Non-null exactly while a call runs, so it also serves as the busy flag.
        /// </summary>
        private CancellationTokenSource _taskCancellation;

        public ITeeBookingService TeeBookingService { get; set; }

        // The "no response" or "no network" message of a screen, with a retry.
        public static Snackbar ShowNetworkError(BaseFragment fragment, Action retry)
        {
            // The connection state picks between the "no response" and "no network" messages.
            var messageId = ((BaseActivity)fragment.Activity).IsConnected
                ? Resource.String.errorDialog_messageNoResponse
                : Resource.String.errorDialog_messageNoNetwork;

            var snackbar = Snackbar
                .Make(fragment.View, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.errorDialog_retry, view => retry())
                .SetActionTextColor(ContextCompat.GetColor(fragment.Context, Resource.Color.accent));
            snackbar.Show();
            return snackbar;
        }

        /// <summary>
        /// Null when the parent does not implement the host interface. Progress and error reports
        /// are then skipped.
        /// </summary>
        private IBookingWorkerHost Host => ParentFragment as IBookingWorkerHost;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Retained so a running call and its cancellation source outlive the screen's
            // recreation.
            RetainInstance = true;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Cancelling makes a running call end in the OperationCanceledException branch, so no
            // error is reported.
            _taskCancellation?.Cancel();
        }

        // Runs the call unless another one runs; a lost sign-in asks for it again, a lost connection offers a retry.
        protected async Task RunAsync<T>(Func<CancellationToken, Task<T>> call, Action<T> onResult, Func<Task> retry)
        {
            // A call made while another runs is dropped, not queued.
            if (_taskCancellation != null)
            {
                return;
            }

            var taskCancellation = _taskCancellation = new CancellationTokenSource();
            Host?.OnTaskRunning(true);

            T result;
            try
            {
                // The call runs off the UI thread with this run's token.
                result = await Task.Run(() => call(taskCancellation.Token));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                SecurityManager.RequireLogin(async () => await retry());
                return;
            }
            catch (ServiceUnreachableException)
            {
                Host?.OnTaskError(async () => await retry());
                return;
            }
            catch (Exception ex)
            {
                Host?.OnTaskError(ex);
                return;
            }
            finally
            {
                // This runs before onResult, so the host already sees running=false and onResult
                // may start another call.
                _taskCancellation = null;
                taskCancellation.Dispose();
                Host?.OnTaskRunning(false);
            }

            // Reached only on success. Every failure path returns above.
            onResult(result);
        }
    }
}
