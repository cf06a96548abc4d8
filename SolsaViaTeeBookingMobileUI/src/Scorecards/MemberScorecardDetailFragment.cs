/*
 * Lets a member pick a marker and then create a scorecard. Tapping the marker field opens
 * MarkersActivity for a result. The marker it returns as JSON is stored, and that enables the save
 * button. Saving checks that a marker is set, then hands off to a child WorkerFragment. The worker
 * runs the service call on a background task and reports back through the parent's starting,
 * completed and result callbacks. On success a local broadcast is sent and the hosting activity
 * finishes with an Ok result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using SolsaVia.Services;
using Newtonsoft.Json;
using AndroidX.Transitions;
using static Android.Content.Context;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class MemberScorecardDetailFragment : BaseFragment
    {
        /// <summary>
        /// Passed to the service as an array; it starts empty.
        /// </summary>
        private List<int> _selectedCompetitionIds = new List<int>();

        /// <summary>
        /// Request code that OnActivityResult matches to route the marker picker's result.
        /// </summary>
        private const int SelectMarkerRequest = 1;
        private const int ViewTermsConditionsRequest = 2;

        private TextView _selectMarkerEditText;
        private Button _saveButton;

        /// <summary>
        /// Tag for looking up an existing worker in the child fragment manager, so a recreated
        /// fragment reuses it instead of adding a second one.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";
        private WorkerFragment _workerFragment;

        private const string CreateAlertDialog = "solsavia.createScorecardAlertDialog";
        /// <summary>
        /// Set only from the picker's result. Null means nothing is chosen, which makes
        /// ValidateForm refuse to save.
        /// </summary>
        private GetMarkersResponse.MarkerRec _selectedMarker;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            Activity.SetTitle(Resource.String.memberscorecards_name);
            // Slide transitions are applied only on Lollipop and newer.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                EnterTransition = new Slide(GravityFlags.End);
                ExitTransition = new Slide(GravityFlags.Start);
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Results with other request codes, or pickers closed without Ok, are ignored.
            if (requestCode == SelectMarkerRequest && resultCode == (int)Result.Ok)
            {
                OnMarkerSelected(data);
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Looking the worker up by tag first keeps a single worker, and its task in flight,
            // when this fragment is recreated.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.management_feedcreate_fragment, container, false);

            _selectMarkerEditText = view.FindViewById<TextView>(Resource.Id.selectmarker);
            _selectMarkerEditText.Click += OnMarkerEditTextClicked;
            // Shows the chosen marker's name again when the view is rebuilt while this instance
            // survives.
            _selectMarkerEditText.Text = _selectedMarker == null ? "Select Marker" : _selectedMarker.Name;

            _saveButton = view.FindViewById<Button>(Resource.Id.savefeed);
            // Save stays disabled until a marker result arrives.
            _saveButton.Enabled = false;
            _saveButton.Click += OnSaveButtonClick;

            return view;
        }

        public override async void OnStart()
        {
            base.OnStart();
        }

        private void OnMarkerEditTextClicked(object sender, EventArgs e)
        {
            var intent = new Intent(Context, typeof(MarkersActivity));
            StartActivityForResult(intent, SelectMarkerRequest);
        }

        private async void OnSaveButtonClick(object sender, EventArgs e)
        {
            if (ValidateForm())
            {
                // The worker makes the call and drives the button state and navigation through the
                // callbacks below.
                await (_workerFragment?.CreateCardAsync());
            }
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        /// <summary>
        /// Called by the worker before the service call, so further taps cannot start another save.
        /// </summary>
        private void OnCreateCardTaskStarting()
        {
            _saveButton.Enabled = false;
        }

        /// <summary>
        /// Called from the worker's finally block, so the button comes back after success, error or
        /// cancellation.
        /// </summary>
        private void OnCreateCardTaskCompleted()
        {
            _saveButton.Enabled = true;
        }

        private void OnCreateCardTaskResult()
        {
            SetResultAndFinish();
        }

        private void SetResultAndFinish()
        {
            // A missing manager, user or identity counts as not signed in.
            var isAuthenticated = SecurityManager?.User?.Identity?.IsAuthenticated == true;

            // Signed-in users are sent to bookings and others to clubs. The message extra carries
            // the resource id of the success text.
            var intent = new Intent(isAuthenticated ? (IntentConstants.NavigateToBookings) : IntentConstants.NavigateToClubs)
                .PutExtra(IntentConstants.Message, Resource.String.scorecard_created);

            LocalBroadcastManager.GetInstance(Context).SendBroadcast(intent);

            // The same intent is also returned as the activity result before the activity closes.
            Activity.SetResult(Result.Ok, intent);
            Activity.Finish();
        }

        private void OnMarkerSelected(Intent data)
        {
            if (data == null) return;

            // The picker returns the marker as JSON under this key.
            var markerJson = data.GetStringExtra("solsavia.marker");
            _selectedMarker = JsonConvert.DeserializeObject<GetMarkersResponse.MarkerRec>(markerJson);
            _selectMarkerEditText.Text = _selectedMarker.Name;
            // Save is enabled only when deserialization produced a marker.
            _saveButton.Enabled = _selectedMarker != null;
        }

        /// <summary>
        /// Returns true only when a marker is chosen; otherwise it shows an alert and returns
        /// false.
        /// </summary>
        bool ValidateForm()
        {
            var isValid = false;
            if(_selectedMarker == null)
            {
                ShowError(GetString(Resource.String.common_select_marker_validation_error));
            }
            else
            {
                isValid = true; 
            }
            return isValid;
        }

        /// <summary>
        /// Callers here pass only a message, so titleId keeps its default of 0. The title is then
        /// the screen name, and the message is added only if it is non-empty.
        /// </summary>
        private void ShowError(string message = null, int titleId = 0)
        {
            var fragment = new AlertDialogFragment()
                .SetPositiveButton(global::Android.Resource.String.Ok);
            if (titleId == 0)
            {
                fragment.SetTitle(Resource.String.memberscorecards_name);
                if (!string.IsNullOrEmpty(message))
                {
                    fragment.SetMessage(message);
                }
            }
            fragment.Show(FragmentManager, CreateAlertDialog);
        }

        /// <summary>
        /// Child fragment that owns the creation task and its cancellation source, and reaches the
        /// outer fragment through ParentFragment.
        /// </summary>
        public class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _createScorecardTaskCancellation;
            private Task<CreateScorecard> _createScorecardTask;
            public IScorecardService ScorecardService { get; set; }

            public async Task CreateCardAsync()
            {
                // While an earlier task is still running the call returns at once, so overlapping
                // taps send one request.
                if (_createScorecardTask?.IsCompleted == false)
                {
                    return;
                }
                // The local copy lets finally dispose this call's own source, and clear the field
                // only if no newer call has replaced it.
                var taskCancellation = _createScorecardTaskCancellation = new CancellationTokenSource();
                CreateScorecard result = null;
                ParentFragment.OnCreateCardTaskStarting();
                try
                {

                    _createScorecardTask = Task.Run(() =>
                    {
                        // Reads the marker and competition ids from the parent when the pool
                        // thread runs.
                        return ScorecardService.CreateCard(ParentFragment._selectedMarker.CourseId, ParentFragment._selectedCompetitionIds.ToArray(), ParentFragment._selectedMarker.MarkerId, taskCancellation.Token);
                    });
                    result = await _createScorecardTask;
                }
                catch (TaskCanceledException) { return; }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // After login the whole method runs again. The earlier task has completed by
                    // then, so the guard at the top lets it through.
                    SecurityManager.RequireLogin(async () =>
                    {
                        await CreateCardAsync();
                    });
                    return;
                }
                catch (SolsaVia.Services.ServiceUnreachableException)
                {
                    ParentFragment.ShowError(GetString(Resource.String.common_server_not_found));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment.ShowError("Server: Unable to create a scorecard");
                    return;
                }
                finally
                {
                    if (taskCancellation == _createScorecardTaskCancellation)
                    {
                        _createScorecardTaskCancellation = null;
                    }
                    taskCancellation.Dispose();
                    // This runs before the result checks below, so the button is restored on every
                    // path.
                    ParentFragment.OnCreateCardTaskCompleted();
                }

                // Check OK for no results and error message
                if (result == null || result?.ScoreCardId <= 0)
                {
                    if (string.IsNullOrWhiteSpace(result?.ErrorMessage))
                    {
                        ParentFragment.ShowError("Unable to create scorecard");
                        return;
                    }
                    else
                    {
                        ParentFragment.ShowError(result?.ErrorMessage);
                    }
                    return;
                }

                // Invoke the callback with the result
                ParentFragment?.OnCreateCardTaskResult();
            }

            /// <summary>
            /// Casts the base ParentFragment; the result is null when the worker is hosted by
            /// another fragment type.
            /// </summary>
            private MemberScorecardDetailFragment ParentFragment
            {
                get { return base.ParentFragment as MemberScorecardDetailFragment; }
            }
        }
    }
}
