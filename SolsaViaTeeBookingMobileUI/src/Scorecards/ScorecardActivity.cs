/*
 * Shows one scorecard from the scorecard service and sends the user on from it. A retained
 * WorkerFragment, found or added by tag in OnCreate, runs the load and keeps the loaded Scorecard
 * when the activity is re-created. OnStart either starts a load or, if the fragment already holds
 * a scorecard, redraws from it at once. The fragment calls back into whichever ScorecardActivity
 * it is attached to for progress, result and error, so the views must be found in OnCreate before
 * OnStart runs. Every exit returns Result.Ok through SetResultAndFinish, with either a hole and
 * scorecard id for score entry or the bookings action.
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
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using SolsaVia.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    // The scorecard under review: each hole with every player's score and Stableford points, the totals and the side
    // match. A hole goes back to score entry, "Submit scores" goes on to the submission, close goes to the bookings.
    [Activity(Theme = "@style/Theme.TeeBooking")]
    public class ScorecardActivity : SecondaryActivity
    {
        /// <summary>
        /// Request code for the submission screen; OnActivityResult acts only on results that carry
        /// it.
        /// </summary>
        private const int SubmitScoresRequest = 1;
        /// <summary>
        /// Tag under which the worker is stored, so a re-created activity finds the same instance
        /// and does not add a second one.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        private Snackbar _errorSnackbar;
        private RecyclerView _holeRecyclerView;
        private ProgressBar _progressBar;
        private TextView _sideMatchText;
        private Button _submitScoresButton;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Look it up first, because after a configuration change the retained fragment is
            // still in the manager with its Scorecard and any load in flight.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                // The field already holds the instance when Commit returns, so OnStart can use it
                // even though the transaction runs later.
                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetContentView(Resource.Layout.activity_scorecard);
            SetTitle(Resource.String.ScorecardRead_Header_TopBar);
            InitializeToolbar();

            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _sideMatchText = FindViewById<TextView>(Resource.Id.sideMatchText);
            _submitScoresButton = FindViewById<Button>(Resource.Id.submitScoresButton);
            _submitScoresButton.Click += OnSubmitScoresButtonClicked;
            _holeRecyclerView = FindViewById<RecyclerView>(Resource.Id.holeRecyclerView);
            _holeRecyclerView.SetLayoutManager(new LinearLayoutManager(this));
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // A null Scorecard means no load has succeeded yet, so one is started; otherwise the
            // held scorecard is reused and only the views are rebuilt.
            if (_workerFragment.Scorecard == null)
            {
                await _workerFragment.LoadScorecardAsync();
            }
            else
            {
                OnLoadScorecardTaskResult();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Only the toolbar's home button is handled here; it closes the scorecard and asks the
            // caller to show the bookings.
            if (item.ItemId != Android.Resource.Id.Home)
            {
                return base.OnOptionsItemSelected(item);
            }

            SetResultAndFinish(new Intent(IntentConstants.NavigateToBookings));
            return true;
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The screen closes only when the submission screen returns Ok with the bookings
            // action, and that intent is passed up unchanged. Any other result, including back,
            // leaves the scorecard open.
            if (requestCode == SubmitScoresRequest && resultCode == Result.Ok && data?.Action == IntentConstants.NavigateToBookings)
            {
                SetResultAndFinish(data);
            }
        }

        /// <summary>
        /// The caller tells the destinations apart by the intent's action or extras, since the
        /// result code is always Ok.
        /// </summary>
        private void SetResultAndFinish(Intent data)
        {
            SetResult(Result.Ok, data);
            Finish();
        }

        /// <summary>
        /// holeIndex is the hole's own HoleIndex value, not its row position (see the click handler
        /// in HoleAdapter).
        /// </summary>
        private void OnHoleClicked(int holeIndex)
        {
            SetResultAndFinish(new Intent()
                .PutExtra(IntentConstants.NavigateToScoreEntry, true)
                .PutExtra(IntentConstants.HoleIndex, holeIndex)
                .PutExtra(IntentConstants.ScorecardId, _workerFragment.Scorecard.Id));
        }

        private void OnSubmitScoresButtonClicked(object sender, EventArgs e)
        {
            // The submission screen is the generic SecondaryActivity hosting ScoreSubmitFragment
            // by full type name, and the scorecard travels in the intent as JSON.
            var intent = new Intent(this, typeof(SecondaryActivity))
                .PutExtra(Constants.ContentFragment, typeof(ScoreSubmitFragment).FullName)
                .PutExtra(IntentConstants.Scorecard, JsonConvert.SerializeObject(_workerFragment.Scorecard));

            StartActivityForResult(intent, SubmitScoresRequest);
        }

        /// <summary>
        /// Called by the worker after a successful load and by OnStart when a scorecard is already
        /// held. It builds a new adapter each time.
        /// </summary>
        private void OnLoadScorecardTaskResult()
        {
            var scorecard = _workerFragment.Scorecard;
            // A positive value picks the up-by text and a negative one picks down-by, each with
            // the absolute value. For example, -3 shows down-by with 3, and 0 shows all square.
            var match = scorecard.GetOverallMatchScores();

            _holeRecyclerView.SetAdapter(new HoleAdapter(scorecard, OnHoleClicked));
            _sideMatchText.Text = GetString(Resource.String.scorecard_sideMatch, match == 0
                ? GetString(Resource.String.all_square)
                : GetString(match > 0 ? Resource.String.up_by : Resource.String.down_by, Math.Abs(match)));
            // IsSideMatchOn is nullable, and null counts as off.
            _sideMatchText.Visibility = scorecard.IsSideMatchOn == true ? ViewStates.Visible : ViewStates.Gone;
            // This is the only place that shows the button, and it runs only after a scorecard has
            // been bound.
            _submitScoresButton.Visibility = ViewStates.Visible;
        }

        private void OnLoadScorecardTaskError(Exception ex)
        {
            // ServiceUnreachableException while a network is up gives the server-unavailable text;
            // without a network it gives no-connection. Any other exception gets the generic
            // download error.
            var messageId = ex is ServiceUnreachableException
                ? IsConnected ? Resource.String.error_serverTemporarilyUnavailable : Resource.String.error_noInternetConnection
                : Resource.String.text_bookings_download_error;

            // The snackbar stays until acted on. Retry starts a new load without awaiting it, and
            // if that load fails too it reaches this method again and shows a new snackbar.
            _errorSnackbar = Snackbar.Make(_holeRecyclerView, messageId, Snackbar.LengthIndefinite)
                .SetAction(Resource.String.text_retry, view => _ = _workerFragment.LoadScorecardAsync());
            _errorSnackbar.Show();
        }

        private void SetProgressVisible(bool visible)
        {
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        // A header row, a row per hole, then the totals.
        private class HoleAdapter : RecyclerView.Adapter
        {
            private readonly Action<int> _holeClickHandler;
            /// <summary>
            /// Rows come from the first remaining player's holes. Every player's score is then
            /// matched to a row by HoleIndex, not by list position.
            /// </summary>
            private readonly IList<Scorecard.ScoreEntryRec.HoleScoreRec> _holes;
            private readonly IList<Scorecard.ScoreEntryRec> _players;
            private readonly Scorecard _scorecard;

            public HoleAdapter(Scorecard scorecard, Action<int> holeClickHandler)
            {
                _scorecard = scorecard;
                _holeClickHandler = holeClickHandler;
                // Entries flagged Delete are left out of both the header names and the scores.
                _players = scorecard.Entries.Where(e => !e.Delete).ToList();
                // With no remaining players there are no hole rows, only the header and the
                // totals.
                _holes = _players.FirstOrDefault()?.Holes ?? new List<Scorecard.ScoreEntryRec.HoleScoreRec>();
            }

            /// <summary>
            /// Position 0 is the header, 1 to the hole count are holes, and the last position is
            /// the totals. For example, 18 holes give 20 rows with the totals at 19.
            /// </summary>
            public override int ItemCount => _holes.Count + 2;

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                var viewHolder = (HoleViewHolder)holder;
                var context = viewHolder.ItemView.Context;

                if (position == 0)
                {
                    viewHolder.Bind(context.GetString(Resource.String.scorecard_hole), context.GetString(Resource.String.scorecard_par),
                        context.GetString(Resource.String.scorecard_strokeIndex), _players.Select(p => p.PlayerName));
                }
                else if (position > _holes.Count)
                {
                    // Total par counts a missing par as 0, and the stroke index cell is cleared.
                    // Each player's cell shows the gross total and Stableford points from the
                    // scorecard's summary for that player's ScoreEntryStageId.
                    viewHolder.Bind(context.GetString(Resource.String.scorecard_total), _holes.Sum(h => h.Par ?? 0).ToString(), null,
                        _players.Select(p => _scorecard.GetScoreSummaryForPlayer(p.ScoreEntryStageId))
                            .Select(s => context.GetString(Resource.String.scorecard_playerScore, s.TotalActualGross.ToString(), s.TotalStablefordPoints)));
                }
                else
                {
                    // position - 1 because row 0 is the header.
                    var hole = _holes[position - 1];
                    // The hole's index is the label when it has no alias. A player who lacks the
                    // hole or a score shows "-", and a score of 0 shows the pickup text.
                    viewHolder.Bind(hole.Alias ?? hole.HoleIndex.ToString(), hole.Par?.ToString(), hole.StrokeIndex?.ToString(), _players
                        .Select(p => p.Holes.FirstOrDefault(h => h.HoleIndex == hole.HoleIndex))
                        .Select(h => h?.HoleScore == null ? "-" : context.GetString(Resource.String.scorecard_playerScore,
                            h.HoleScore == 0 ? context.GetString(Resource.String.scorecard_pickup) : h.HoleScore.ToString(), h.GetStablefordPoints())));
                }
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var itemView = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.item_scorecard_hole, parent, false);
                var viewHolder = new HoleViewHolder(itemView);

                itemView.Click += (sender, e) =>
                {
                    // Only hole rows react. The header, the totals and a holder with no adapter
                    // position (-1) are ignored.
                    if (viewHolder.AdapterPosition > 0 && viewHolder.AdapterPosition <= _holes.Count)
                    {
                        _holeClickHandler(_holes[viewHolder.AdapterPosition - 1].HoleIndex);
                    }
                };

                return viewHolder;
            }
        }

        private class HoleViewHolder : RecyclerView.ViewHolder
        {
            public HoleViewHolder(View itemView) : base(itemView)
            {
                HoleText = itemView.FindViewById<TextView>(Resource.Id.holeText);
                ParText = itemView.FindViewById<TextView>(Resource.Id.parText);
                StrokeIndexText = itemView.FindViewById<TextView>(Resource.Id.strokeIndexText);
                ScoresText = itemView.FindViewById<TextView>(Resource.Id.scoresText);
            }

            public TextView HoleText { get; }

            public TextView ParText { get; }

            public TextView StrokeIndexText { get; }

            public TextView ScoresText { get; }

            /// <summary>
            /// Scores are joined with ", " in player order, the same order as the header's names. A
            /// null argument clears that cell.
            /// </summary>
            public void Bind(string hole, string par, string strokeIndex, IEnumerable<string> scores)
            {
                HoleText.Text = hole;
                ParText.Text = par;
                StrokeIndexText.Text = strokeIndex;
                ScoresText.Text = string.Join(", ", scores);
            }
        }

        /// <summary>
        /// Retained, headless fragment that owns the load and the loaded Scorecard, and reports to
        /// the ScorecardActivity it is attached to when the load ends.
        /// </summary>
        public class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _loadScorecardTaskCancellation;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Retained so the Scorecard and a running load survive re-creation while Activity
                // switches to the new instance.
                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // The load is cancelled only when the fragment itself is destroyed. A retained
                // fragment is not destroyed on rotation.
                _loadScorecardTaskCancellation?.Cancel();
            }

            public async Task LoadScorecardAsync()
            {
                // The id comes from the current activity's launch intent, and 0 is used when the
                // extra is missing.
                var scorecardId = Activity.Intent.GetIntExtra(IntentConstants.ScorecardId, 0);
                // The local copy pins this load's token source. That lets finally clear the field
                // only if no newer load has replaced it, and always dispose its own source.
                var loadScorecardTaskCancellation = _loadScorecardTaskCancellation = new CancellationTokenSource();

                Activity.SetProgressVisible(true);

                try
                {
                    // The service call runs on a pool thread, and the await resumes on the UI
                    // thread's synchronization context, where the views are touched.
                    Scorecard = await Task.Run(() => ScorecardService.GetPlayerScorecard(scorecardId, loadScorecardTaskCancellation.Token));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled load reports nothing; finally still hides the progress bar.
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // No error is shown here. A callback that runs this same load again is handed
                    // to RequireLogin.
                    SecurityManager.RequireLogin(async () => await LoadScorecardAsync());
                    return;
                }
                catch (Exception ex)
                {
                    // Activity is null while the fragment is detached, and then the error is
                    // dropped.
                    Activity?.OnLoadScorecardTaskError(ex);
                    return;
                }
                finally
                {
                    if (loadScorecardTaskCancellation == _loadScorecardTaskCancellation)
                    {
                        _loadScorecardTaskCancellation = null;
                    }

                    loadScorecardTaskCancellation.Dispose();
                    Activity?.SetProgressVisible(false);
                }

                // Reached only on success, after finally has hidden the progress bar.
                Activity?.OnLoadScorecardTaskResult();
            }

            /// <summary>
            /// Null while the fragment is detached or hosted by another activity type.
            /// </summary>
            private new ScorecardActivity Activity => base.Activity as ScorecardActivity;

            /// <summary>
            /// Only a successful load sets this, so a failed load leaves the previous value.
            /// </summary>
            public Scorecard Scorecard { get; private set; }

            /// <summary>
            /// Nothing here assigns it; LoadScorecardAsync needs it set before the first load.
            /// </summary>
            public IScorecardService ScorecardService { get; set; }
        }
    }
}
