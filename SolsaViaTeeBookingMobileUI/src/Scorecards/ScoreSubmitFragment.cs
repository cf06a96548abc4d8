/*
 * Shows a scorecard for signing and submission, delegating the data and the network call to a
 * retained child WorkerFragment so both survive configuration changes. The worker deserializes the
 * scorecard from the activity intent's JSON extra and calls OnScorecardTaskComplete, which builds
 * the ScoreSubmitAdapter and decides whether the submit button is visible. Pressing submit stores
 * the attester text and calls SubmitScoresAsync. That call validates the scorecard, runs the
 * service call on a background thread, and reports through OnSubmitScoresTaskStarting, the
 * OnSubmitScoresTaskError overloads, OnSubmitScoresTaskCompleted and OnSubmitScoresTaskResult.
 * Signatures drawn in the adapter are written straight into the worker's Scorecard, and the final
 * dialog either returns to bookings or opens another app.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using static SolsaVia.TeeBooking.Mobile.UI.Scorecards.ScoreSubmitAdapter;
using System.Linq;
using AndroidX.LocalBroadcastManager.Content;
using Newtonsoft.Json;
using SolsaVia.Utils;
using AndroidX.ConstraintLayout.Widget;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class ScoreSubmitFragment : BaseFragment
    {
        /// <summary>
        /// Bundle key for the saved progress bar visibility, read back in OnCreateView.
        /// </summary>
        private const string ScoreSubmitProgressBarVisibility = "solsavia.scoreSubmitProgressBarVisibility";
        private const string SubmitScoresResultAlertDialog = "solsavia.submitScoresAlertDialog";
        private const int ViewScorecardRequest = 1;

        private RecyclerView _recyclerView;

        /// <summary>
        /// Read by the worker when it validates and submits; set only when the submit button is
        /// pressed.
        /// </summary>
        public string AttesterDetail { get; private set; }

        private WorkerFragment _workerFragment;
        private const string WorkerTag = "WorkerFragment";
        private Bundle _bundle;
        private ProgressBar _progressBar;
        private Button _submitScoresButton;
        private Group _contentGroup;
        private EditText _attesterField;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _bundle = savedInstanceState;

            Activity.SetTitle(Resource.String.title_submit);
            // After a recreation, the child fragment manager already holds the retained worker
            // under WorkerTag, so a new worker is made only when none is found. Making a new one
            // every time would lose the running submission and the loaded scorecard.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment(Arguments);
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.scorecard_submit_fragment, container, false);

            _recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            _submitScoresButton = view.FindViewById<Button>(Resource.Id.scoreSubmitButton);
            _submitScoresButton.Text = GetString(Resource.String.button_submit_scores);
            _submitScoresButton.Click += OnSubmitScoresButtonClicked;
            _contentGroup = view.FindViewById<Group>(Resource.Id.group);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.scoreSubmitProgressBar);
            _attesterField = view.FindViewById<EditText>(Resource.Id.scoreAttesterDetail);

            if (savedInstanceState != null)
            {
                // The stored int is a ViewStates value. If the key is missing, the current
                // visibility is the default, and a visible bar hides the content group again.
                var visibility = (ViewStates)savedInstanceState.GetInt(ScoreSubmitProgressBarVisibility, (int)_progressBar.Visibility);
                SetScoreSubmitProgressBarVisibility(visibility == ViewStates.Visible);
            }

            return view;
        }

        private async void OnSubmitScoresButtonClicked(object sender, EventArgs e)
        {
            // Captured before submitting because the worker reads AttesterDetail, not the text
            // field.
            AttesterDetail = _attesterField.Text;
            await _workerFragment.SubmitScoresAsync();
        }

        public void OnScorecardTaskComplete()
        {
            // The adapter is built once; a repeated call keeps the existing adapter and its event
            // subscriptions instead of subscribing again.
            var adapter = _recyclerView.GetAdapter() as ScoreSubmitAdapter;
            if (adapter == null)
            {
                adapter = new ScoreSubmitAdapter(_workerFragment.Scorecard);
                adapter.ScoreButtonClicked += OnScoreButtonClicked;
                adapter.SignatureUpdated += OnSignatureUpdated;
                _recyclerView.SetAdapter(adapter);
            }

            _recyclerView.SetLayoutManager(new LinearLayoutManager(Context));

            bool eligibleForHandicapping = ScorecardUtils.ScorecardEligibleForHandicapping(_workerFragment.Scorecard);
            // Submitting is offered only for scorecards that pass the handicapping check, the same
            // check the worker repeats during validation.
            _submitScoresButton.Visibility = eligibleForHandicapping ? ViewStates.Visible : ViewStates.Gone;

            SetScoreSubmitProgressBarVisibility(false);
        }

        private void OnScoreButtonClicked(object sender, ItemClickedEventArgs e)
        {
            // Opens the scorecard screen for this scorecard's Id and closes the submit screen, so
            // going back does not return to it.
            Intent intent = new Intent(Activity.ApplicationContext, typeof(ScorecardActivity))
                .PutExtra("solsavia.scorecardId", _workerFragment.Scorecard.Id);
            StartActivity(intent);
            Activity.Finish();
        }

        private void OnSignatureUpdated(object sender, SignatureUpdatedEventArgs e)
        {
            // The signing entry is matched by MemberOrNonAffiliateId. The primary entry's
            // signature becomes PlayerSignature, and any other entry's becomes
            // PlayingPartnerSignature. Only PlayerSignature is required by the worker's
            // validation.
            var firstEntryRec = _workerFragment.Scorecard.Entries.FirstOrDefault(p => p.MemberOrNonAffiliateId == e.MemberOrNonAffiliateId);
            if (!firstEntryRec.IsPrimary)
            {
                _workerFragment.Scorecard.PlayingPartnerSignature = e.ImageSignatureBase64;
            } 
            else
            {
                _workerFragment.Scorecard.PlayerSignature = e.ImageSignatureBase64;
            }            
        }

        private void SetScoreSubmitProgressBarVisibility(bool visible)
        {            
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            // The progress bar and the content group are kept mutually exclusive: while one is
            // visible, the other is gone.
            _contentGroup.Visibility = _progressBar.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;
        }

        public void OnSubmitScoresTaskStarting()
        {
            SetScoreSubmitProgressBarVisibility(true);
        }

        public void OnSubmitScoresTaskError(string errorMessage = null)
        {
            // A null or empty message falls back to the generic submit error string, while
            // validation reasons and service failure reasons are shown as given.
            errorMessage = string.IsNullOrEmpty(errorMessage) ? GetString(Resource.String.error_submit_scores) : errorMessage;
            var dialogFragment = new AlertDialogFragment();
            dialogFragment.SetTitle(Resource.String.title_submit);
            dialogFragment.SetMessage(errorMessage);
            dialogFragment.SetNegativeButton(Resource.String.button_close);
            dialogFragment.Show(FragmentManager, SubmitScoresResultAlertDialog);
            SetScoreSubmitProgressBarVisibility(false);
        }

        public void OnSubmitScoresTaskError(System.Func<System.Threading.Tasks.Task> callback)
        {            
            // Reached for the unreachable-service case; it restores the content by hiding the
            // progress bar.
            SetScoreSubmitProgressBarVisibility(false);
        }

        public void OnSubmitScoresTaskCompleted()
        {
        }

        public void OnSubmitScoresTaskResult()
        {
            var dialogFragment = new AlertDialogFragment();
            // Not cancelable, so the user must choose one of the two buttons handled by
            // SubmitScoresAlertDialogHandler.
            dialogFragment.Cancelable = false;
            dialogFragment.SetTitle(Resource.String.title_submit_scores);
            dialogFragment.SetMessage(Resource.String.message_submit_scores);
            dialogFragment.SetNegativeButton(Resource.String.button_close);
            dialogFragment.SetPositiveButton(Resource.String.button_bookings);
            dialogFragment.SetHandler(SubmitScoresAlertDialogHandler);
            // Showing a dialog fragment after the activity has saved its state is not allowed, so
            // in that case the dialog goes to the worker's SetPendingDialog instead of being shown
            // now.
            if (Activity as BaseActivity is { HasSavedInstanceState: true })
            {
                _workerFragment.SetPendingDialog(dialogFragment, SubmitScoresResultAlertDialog);
            }
            else
            {
                dialogFragment.Show(FragmentManager, SubmitScoresResultAlertDialog);
            }            
        }

        private void SubmitScoresAlertDialogHandler(object sender, DialogClickEventArgs e)
        {
            // The positive (bookings) button broadcasts the navigate-to-bookings action with the
            // success message resource id, returns the same intent as an Ok result, and closes the
            // screen.
            if (e.Which == (int)DialogButtonType.Positive)
            {
                var intent = new Intent("solsavia.navigateToBookings").PutExtra("solsavia.message", Resource.String.message_submit_scores);
                LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);
                Activity.SetResult(Android.App.Result.Ok, intent);
                Activity.Finish();
            }
            else
            {
                var packageName = "example.scoring.app";
                // GetLaunchIntentForPackage yields null when the package is not installed, and the
                // null-conditional yields null when there is no activity. In either case an
                // app-store view intent is used instead.
                Intent intentLaunch = Activity?.PackageManager.GetLaunchIntentForPackage(packageName) ??
                    new Intent(Intent.ActionView)
                        .SetData(Android.Net.Uri.Parse(GetString(Resource.String.message_appstore_url, "example.scoring.app")));

                // If nothing on the device can open the app-store link, the Play Store URL for the
                // same package is tried.
                if (intentLaunch.ResolveActivity(Activity?.PackageManager) == null)
                {
                    intentLaunch = new Intent(Intent.ActionView)
                        .SetData(Android.Net.Uri.Parse(GetString(Resource.String.message_playstore_url, packageName)));
                }

                // StartActivities puts the last intent on top, so the other app or store page
                // opens above a fresh MainActivity task, and leaving it lands on the main screen.
                Intent mainIntent = new Intent(Context, typeof(MainActivity)).SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                Activity?.StartActivities(new Intent[] { mainIntent, intentLaunch });
            }
        }

        private class WorkerFragment : BaseFragment
        {
            private Bundle _bundle;
            /// <summary>
            /// The running service call; while it is not completed, further SubmitScoresAsync calls
            /// return at once.
            /// </summary>
            private Task<(bool success, string failedReason)> _submitScoresTask;
            private CancellationTokenSource _submitScoresTaskCancellation;
            private bool _submitScoresSuccessful;
            private string _submitScoresFailedReason;

            public WorkerFragment(Bundle arguments)
            {
                _bundle = arguments;
            }

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Retained so the scorecard, the task and the result fields outlive the parent's
                // recreation.
                RetainInstance = true;
            }

            public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
            {
                View view = base.OnCreateView(inflater, container, savedInstanceState);

                // The scorecard arrives as JSON in the activity intent's extra, not in the
                // arguments bundle. It is read again each time this method runs, and the parent is
                // then told to bind it.
                string scorecardString = Activity.Intent.GetStringExtra("solsavia.scorecard");
                Scorecard = JsonConvert.DeserializeObject<Scorecard>(scorecardString);

                ParentFragment?.OnScorecardTaskComplete();

                return view;
            }

            public override void OnStart()
            {
                base.OnStart();
            }

            private (bool isValid, string reason) ValidateScoreEntries()
            {
                // Checks run in order, and the first failing check's reason is what the parent
                // shows: handicapping eligibility first, then the player signature.
                if (!ScorecardUtils.ScorecardEligibleForHandicapping(Scorecard))
                {
                    return (false, "Incomplete hole-by-hole scores.");
                }
                if (string.IsNullOrEmpty(Scorecard.PlayerSignature))
                {
                    return (false, "Player signature is required.");
                }                
                return (true, "");
            }


            public async Task SubmitScoresAsync()
            {
                // Re-entrancy guard that ignores double taps, or a retry, while a call is in
                // flight.
                if (_submitScoresTask != null && !_submitScoresTask.IsCompleted)
                {
                    return;
                }

                // Also kept in a local, so the finally block disposes this call's source even if
                // the field has since been replaced.
                var submitScoresTaskCancellation = _submitScoresTaskCancellation = new CancellationTokenSource();
                ParentFragment?.OnSubmitScoresTaskStarting();

                try
                {
                    var validationResult = ValidateScoreEntries();
                    if (!validationResult.isValid)
                    {
                        ParentFragment?.OnSubmitScoresTaskError(validationResult.reason);
                    }
                    else if (string.IsNullOrEmpty(ParentFragment?.AttesterDetail))
                    {
                        // Reached when validation passes but the parent has no attester text, or
                        // there is no parent at all.
                        ParentFragment?.OnSubmitScoresTaskError(GetString(Resource.String.error_submit_enter_attester));
                    }
                    else
                    {
                        // Task.Run keeps the blocking service call off the UI thread; the await
                        // then resumes on the UI thread, where the parent callbacks touch views.
                        _submitScoresTask = Task.Run(() => ScorecardService.SubmitScores(Scorecard, ParentFragment?.AttesterDetail, submitScoresTaskCancellation.Token));
                        var result = await _submitScoresTask;
                        _submitScoresSuccessful = result.success;
                        _submitScoresFailedReason = result.failedReason;
                        // A returned failure is reported with the service's reason; success is
                        // acted on after the finally block.
                        if (!result.success)
                        {
                            ParentFragment?.OnSubmitScoresTaskError(result.failedReason);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is silent, and the finally block still runs.
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // The login flow gets a callback that runs the whole submission again,
                    // validation included.
                    SecurityManager.RequireLogin(async () => await SubmitScoresAsync());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnSubmitScoresTaskError(async () => await SubmitScoresAsync());
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnSubmitScoresTaskError();
                    return;
                }
                finally
                {
                    // Clears the field only if it still refers to this call's source, so a source
                    // created by a later call is not dropped.
                    if (ReferenceEquals(submitScoresTaskCancellation, _submitScoresTaskCancellation))
                    {
                        _submitScoresTaskCancellation = null;
                    }
                    submitScoresTaskCancellation?.Dispose();
                    ParentFragment?.OnSubmitScoresTaskCompleted();
                }

                // Reached only when no catch block returned; shows the success dialog when the
                // stored result flag is set.
                if (_submitScoresSuccessful)
                {
                    ParentFragment?.OnSubmitScoresTaskResult();
                }
            }
            public Scorecard Scorecard { get; set; }
            public IScorecardService ScorecardService { get; set; }

            /// <summary>
            /// Hides the base ParentFragment with a typed cast. It is null when the worker is
            /// detached or hosted elsewhere, hence the null-conditional calls throughout.
            /// </summary>
            private ScoreSubmitFragment ParentFragment => base.ParentFragment as ScoreSubmitFragment;
        }
    }
}
