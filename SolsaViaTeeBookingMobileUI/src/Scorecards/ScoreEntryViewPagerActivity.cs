/*
 * Runs hole-by-hole score entry for a scorecard and saves it in the background while the user
 * pages through the holes. A retained worker fragment reads the scorecard from the launching
 * intent's JSON extra and calls back into the activity, which builds the pager adapter around that
 * scorecard. Page scroll-state changes, the page score buttons, the side-match toggle and the
 * finish-round button all lead to the worker's SaveScoreAsync. SaveScoreAsync runs the service
 * call on the thread pool and routes each kind of failure back to the activity as a snackbar, a
 * dialog or a login prompt. The adapter creates one page fragment per hole (9 or 18), caches it by
 * hole number and forwards its view-scorecard clicks.
 */
namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using Android.Widget;
    using SolsaVia.Core.Entities.Scorecards;
    using SolsaVia.Services;
    using SolsaVia.Utils;
    using Google.Android.Material.Snackbar;
    using AndroidX.RecyclerView.Widget;
    using AndroidX.ViewPager.Widget;
    using AndroidX.Core.Content;

    using AndroidX.Fragment.App;
    using Newtonsoft.Json;
    using static AndroidX.ViewPager.Widget.ViewPager;
    using static Google.Android.Material.Snackbar.Snackbar;

    // Using a fragment to track the AsyncTask
    // http://developer.android.com/reference/android/os/AsyncTask.html#OrientationChanges
    [Activity(Theme = "@style/Theme.TeeBooking", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ScoreEntryViewPagerActivity : SecondaryActivity
    {
        /// <summary>
        /// Fragment with no UI that outlives activity recreation (RetainInstance), so the scorecard
        /// and any running save stay in one place while the activity is torn down and rebuilt.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            /// <summary>
            /// Loaded from the intent in OnCreate; the Scorecard getter loads it again if it is
            /// still null.
            /// </summary>
            private Scorecard _scorecard;
            /// <summary>
            /// The save task and its cancellation source are kept together so SaveScoreAsync can
            /// drop a request that arrives while a save is still running.
            /// </summary>
            private Task<Scorecard> _saveScoreTask;
            private System.Threading.CancellationTokenSource _saveScorecardTaskCancellation;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                RetainInstance = true;
                _scorecard = GetScorecardFromIntent();

                // Calls a private member of the enclosing activity, which a nested class may do.
                // On first creation the activity has already stored _workerFragment, because the
                // add transaction commits after its OnCreate returns, so the callback can build
                // the pager here.
                Activity?.OnScorecardTaskComplete();
            }

            /// <summary>
            /// Stores nothing extra; the scorecard lives on in the retained instance.
            /// </summary>
            public override void OnSaveInstanceState(Bundle outState)
            {
                base.OnSaveInstanceState(outState);
            }

            /// <summary>
            /// Get the scorecard of the current round to save.
            /// </summary>
            /// <remarks>
            /// This is usually retrieved from the intent that launched the activity.
            /// </remarks>
            public Scorecard GetScorecardFromIntent()
            {
                // Returns null when the fragment is detached (Activity is null, so the string is
                // null), or when the extra is missing or empty. The extra is read a second time
                // for the actual deserialization.
                if (string.IsNullOrEmpty(Activity?.Intent.GetStringExtra("solsavia.scorecard")) == false)
                    return JsonConvert.DeserializeObject<Scorecard>(Activity?.Intent.GetStringExtra("solsavia.scorecard"));
                else
                    return null;
            }

            /// <summary>
            /// Runs one save at a time. Each exception type maps to its own reaction on the
            /// activity: cancellation is ignored, an unauthorized reply asks for login and then
            /// retries, an unreachable service offers a retry snackbar, a disallowed player gets a
            /// dialog, and anything else gets a short snackbar.
            /// </summary>
            public async Task SaveScoreAsync()
            {
                // Quash any new requests while the previous task is still running.
                if (_saveScoreTask?.IsCompleted == false && _saveScorecardTaskCancellation?.IsCancellationRequested == false)
                    return;

                // The new source is also held in a local, so the finally block disposes this
                // call's source even if a later call has already replaced the field.
                var saveScorecardTaskCancellation = _saveScorecardTaskCancellation = new System.Threading.CancellationTokenSource();

                try
                {
                    // Side-match data is written into its JSON property before the service call,
                    // so the saved scorecard carries the current side match.
                    _scorecard.SideMatchJSON = JsonConvert.SerializeObject(_scorecard.GetSideMatch());

                    // The service runs on the thread pool, and the await resumes here, so the
                    // catch blocks can reach the activity.
                    _saveScoreTask = Task.Run(() => ScorecardService.SaveScorecard(_scorecard, saveScorecardTaskCancellation.Token));
                    await _saveScoreTask;
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {

                }
                catch(SolsaVia.Services.UnauthorizedAccessException)
                {
                    // Need to navigate to login page
                    SecurityManager.RequireLogin(async () => {
                        // After a successful login the whole save runs again, overlap check
                        // included.
                        await SaveScoreAsync();
                    }, true);
                }
                catch (ServiceUnreachableException)
                {
                    Activity?.OnSaveScoreTaskError(async () => {
                        // The retry closure is run later from the snackbar's action, after this
                        // call's finally block has finished.
                        await SaveScoreAsync();
                    });
                }
                catch (PlayerNotAllowedException ex)
                {
                    // Shows the server's message with the default title, since titleId defaults to
                    // 0.
                    Activity?.ShowSaveScoreError(ex.Message);
                }
                catch (Exception ex)
                {
                    Activity?.OnSaveScoreTaskError(ex);
                }
                finally
                {
                    // The field is cleared only if no newer save has replaced it, so a newer
                    // running save keeps its source for the overlap check.
                    if (saveScorecardTaskCancellation == _saveScorecardTaskCancellation)
                        _saveScorecardTaskCancellation = null;

                    saveScorecardTaskCancellation.Dispose();

                    // Runs after every outcome, including errors and ignored cancellations.
                    Activity?.OnSaveScoreTaskResult();
                }
            }

            #region Properties

            /// <summary>
            /// Hides base.Activity with the typed owner. It is null when the fragment is detached
            /// or hosted elsewhere, which is why every call through it uses ?.
            /// </summary>
            private ScoreEntryViewPagerActivity Activity => base.Activity as ScoreEntryViewPagerActivity;

            public Scorecard Scorecard
            {
                get
                {
                    // Falls back to the intent each time the field is null, so reading the
                    // property can still return null if the extra is missing.
                    if (_scorecard == null)
                        return _scorecard = GetScorecardFromIntent();

                    return _scorecard;
                }
                set
                {
                    _scorecard = value;
                }
            }

            /// <summary>
            /// Used by SaveScoreAsync for the save call and must be set before a save runs.
            /// </summary>
            public IScorecardService ScorecardService { get; set; }

            #endregion
        }

        #region Members

        /// <summary>
        /// Bundle key under which OnSaveInstanceState stores the progress bar's visibility as an
        /// int, for OnCreate to read back.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        private const string SaveScoreAlertDialog = "solsavia.saveScoreAlertDialog";
        /// <summary>
        /// Tag used to find the retained worker again after the activity is recreated.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        /// <summary>
        /// Request codes matched in OnActivityResult.
        /// </summary>
        private const int ScoreSubmitRequest = 1;
        private const int ViewScorecardRequest = 2;

        private RecyclerView _recyclerView;
        private ViewPager _viewPager;
        private ProgressBar _progressBar;
        private WorkerFragment _workerFragment;
        private Button _finishRoundButton;
        private int _currentHoleIndex; // Keep track of the current hole in case user swipes pages (also updated through pager seek to help).

        private Bundle _savedInstanceState;

        /// <summary>
        /// Holds the most recent error snackbar shown by either error path.
        /// </summary>
        private Snackbar _errorSnackbar;

        #endregion
        #region Events

        /// <summary>
        /// The pager and progress bar must be found before the worker is looked up, because
        /// OnScorecardTaskComplete sets the pager's adapter and hides the progress bar.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _savedInstanceState = savedInstanceState;

            SetContentView(Resource.Layout.score_entry_view_pager);

            InitializeToolbar();

            _viewPager = FindViewById<ViewPager>(Resource.Id.scorecard_view);
            _viewPager.PageScrolled += OnPageScrolled;
            _viewPager.PageSelected += OnPageSelected;
            _viewPager.PageScrollStateChanged += OnPageScrollStateChanged;

            _progressBar = FindViewById<ProgressBar>(Resource.Id.progress);

            if (_savedInstanceState != null)
            {
                // If the key is missing, the bar's current visibility is used as the default, so
                // it stays as inflated.
                var visibility = (ViewStates)_savedInstanceState.GetInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
                SetProgressBarVisibilityInternal(visibility == ViewStates.Visible);
            }

            // See if we have a task in the background and attach to it.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                // Commit is asynchronous. The worker's OnCreate, which builds the adapter,
                // therefore runs after this method has stored _workerFragment.
                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
            else
                OnScorecardTaskComplete(); // A retained worker is not created again.
        }

        protected override void OnStart()
        {
            base.OnStart();
            this.SetTitle(Resource.String.text_score_entry_title);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == ViewScorecardRequest && resultCode == Result.Ok)
            {
                // If the user has been asked to navigate back to score entry.
                if (data.HasExtra("solsavia.navigateToScoreEntry"))
                {
                    // A hole number, not a pager position; SetCurrentPage converts it. If it is
                    // missing, hole 1 is used.
                    var holeIndex = data.GetIntExtra("solsavia.holeIndex", 1);

                    // Both extras are removed from the result intent once they have been read.
                    data.RemoveExtra("solsavia.navigateToScoreEntry");
                    data.RemoveExtra("solsavia.holeIndex");

                    SetCurrentPage(holeIndex);
                }
                else
                {
                    // If asked to navigate to the bookings, close score entry.
                    if (data.Action == "solsavia.navigateToBookings")
                        Finish();
                }
            }
            else if (requestCode == ScoreSubmitRequest && resultCode == Result.Ok)
            {
                // Shouldn't ever get here because the request launches a 
                // full-screen activity. Nevertheless, cater for a recall.
                Finish();
            }
        }

        /// <summary>
        /// Fires many times while a drag is in progress. Only the page at the current item gets the
        /// worker's latest scorecard and reloads. GetItem returns the adapter's cached fragment
        /// rather than a new one.
        /// </summary>
        void OnPageScrolled(object sender, PageScrolledEventArgs e)
        {
            var page = (ScoreEntryPageFragment)(_viewPager.Adapter as ScoreEntryViewPagerAdapter).GetItem(e.Position);

            if (_viewPager.CurrentItem == e.Position)
            {
                page.SetScorecard(_workerFragment.Scorecard);
                page.ReloadData();
            }
        }
        void OnPageSelected(object sender, PageSelectedEventArgs e)
        {
            var page = (ScoreEntryPageFragment)(_viewPager.Adapter as ScoreEntryViewPagerAdapter).GetItem(e.Position);
        }

        /// <summary>
        /// Every state change (drag start, settle, idle) asks for a save; while one is running, the
        /// worker drops the others.
        /// </summary>
        async void OnPageScrollStateChanged(object sender, PageScrollStateChangedEventArgs e)
        {
            await _workerFragment.SaveScoreAsync();
        }


        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
        }

        /// <summary>
        /// Hiding uses Gone, so the bar takes no layout space.
        /// </summary>
        private void SetProgressBarVisibilityInternal(bool visible)
        {
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        private async void OnScoreButtonClicked(object sender, EventArgs e)
        {
            await SaveScore();
        }

        /// <summary>
        /// Callback handler invoked when the scorecard loaded has completed.
        /// </summary>
        private void OnScorecardTaskComplete()
        {
            // A restored worker is created before OnCreate finds it; OnCreate then calls this itself.
            if (_workerFragment == null)
                return;

            // A fresh adapter is built around the worker's current scorecard each time this runs.
            // Unsubscribing before subscribing keeps a single subscription.
            var adapter = new ScoreEntryViewPagerAdapter(SupportFragmentManager, _workerFragment.Scorecard);
            adapter.ScoreButtonClicked -= OnScoreButtonClicked;
            adapter.ScoreButtonClicked += OnScoreButtonClicked;

            _viewPager.Adapter = adapter;
            // Keeps two pages on each side of the current one alive, so neighbouring holes keep
            // their fragments while swiping.
            _viewPager.OffscreenPageLimit = 2;

            SetProgressBarVisibilityInternal(false);
        }

        /// <summary>
        /// Subscribes while resumed and OnPause unsubscribes, so score button clicks are handled
        /// only in the foreground. This relies on OnScorecardTaskComplete having set the adapter
        /// already.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            (_viewPager.Adapter as ScoreEntryViewPagerAdapter).ScoreButtonClicked -= OnScoreButtonClicked;
            (_viewPager.Adapter as ScoreEntryViewPagerAdapter).ScoreButtonClicked += OnScoreButtonClicked;
        }

        protected override void OnPause()
        {
            base.OnPause();

            (_viewPager.Adapter as ScoreEntryViewPagerAdapter).ScoreButtonClicked -= OnScoreButtonClicked;
        }

        private void OnSaveScoreTaskError(Action callback)
        {
            ShowNetworkError(callback);
        }

        /// <summary>
        /// A disallowed player gets a dialog with the exception's message and no title (titleId
        /// -1). Any other error gets a short snackbar with a fixed message.
        /// </summary>
        private void OnSaveScoreTaskError(Exception ex)
        {
            if (ex is PlayerNotAllowedException)
            {
                ShowSaveScoreError(ex.Message, -1);
                return;
            }

            _errorSnackbar = Make(Window.DecorView.RootView, Resource.String.text_error_saving_score, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        /// <summary>
        /// titleId 0 uses the default error title, a positive id uses that resource, and a negative
        /// id leaves the title unset. An empty or null message falls back to the default error
        /// text.
        /// </summary>
        private void ShowSaveScoreError(string message = null, int titleId = 0)
        {
            var errorFragment = new AlertDialogFragment()
                .SetPositiveButton(Android.Resource.String.Ok);

            if (titleId == 0)
                errorFragment.SetTitle(Resource.String.text_error_saving_score);
            else if(titleId > 0)
                errorFragment.SetTitle(titleId);

            if (string.IsNullOrEmpty(message))
                errorFragment.SetMessage(Resource.String.text_error_saving_score);
            else
                errorFragment.SetMessage(message);

            errorFragment.Show(SupportFragmentManager, SaveScoreAlertDialog);
        }

        private void ShowNetworkError(Action callback)
        {
            // When the device reports a connection, the download-error text is shown; otherwise
            // the no-internet text is shown.
            var messageResource = IsConnected ? Resource.String.text_bookings_download_error : Resource.String.text_no_internet_connection;

            _errorSnackbar = Make(Window.DecorView.RootView, messageResource, Snackbar.LengthLong)
                .SetAction(Resource.String.text_retry, (view) =>
                {
                    // The retry action runs the callback, which for saves is another
                    // SaveScoreAsync.
                    callback();
                })
                .SetActionTextColor(ContextCompat.GetColor(ApplicationContext, Resource.Color.snackbar_action_text_color));
            _errorSnackbar.Show();
        }

        private void OnSaveScoreTaskResult()
        {

        }
        #endregion

        #region Public methods

        /// <summary>
        /// To be called when an external input changes the current page.
        /// </summary>
        public void SetCurrentPage(int holeIndex)
        {
            // Stored as a hole number, then converted to a pager position. For example, hole 12 on
            // a nine-hole back-tee card becomes position 2, and the pager scrolls there smoothly.
            _currentHoleIndex = holeIndex;

            var position = GetPositionFromHoleIndex(holeIndex);
            _viewPager.SetCurrentItem(position, true);
        }

        public Scorecard OnScoreUpdated(ScoreEntryPageAdapter.ScoreUpdatedEventArgs args)
        {
            // Changes the worker's scorecard in place: finds the player by entry id and that
            // player's hole whose HoleIndex equals the event's HoleNo. This does not save; saving
            // happens on the next scroll, score button or finish-round action.
            var currentPlayer = _workerFragment.Scorecard.GetPlayerByEntryId(args.ScoreEntryStageId);
            var currentHole = currentPlayer.Holes.FirstOrDefault(h => h.HoleIndex == args.HoleNo);
            currentHole.HoleScore = args.Score;

            _currentHoleIndex = args.HoleNo;

            (_viewPager.Adapter as ScoreEntryViewPagerAdapter).SetScorecard(_workerFragment.Scorecard);

            return _workerFragment.Scorecard;
        }

        public async void ToggleSideMatch(bool enable)
        {
            // Unlike score updates, switching the side match on or off saves at once.
            _workerFragment.Scorecard.IsSideMatchOn = enable;
            await SaveScore();
        }

        public async Task SaveScore()
        {
            await _workerFragment.SaveScoreAsync();
        }

        public Scorecard OnSidematchScoreUpdated(ScoreEntryPageAdapter.SideMatchScoreUpdatedEventArgs args)
        {
            // Hole index 0 leaves the side match unchanged.
            if (args.HoleIndex == 0)
                return _workerFragment.Scorecard;

            var sidematch = _workerFragment.Scorecard.GetSideMatch();

            var score = sidematch.MatchScores.FirstOrDefault(s => s.HoleIndex == args.HoleIndex);

            // The first pick for a hole adds a new match score entry.
            if (score == null)
            {
                score = new SideMatch.MatchScore
                {
                    HoleIndex = args.HoleIndex
                };

                sidematch.MatchScores.Add(score);
            }

            // Alliance gives 1, against gives 0, and no pick gives -1. Any other filter id leaves
            // the score as it was, or at its default for a new entry.
            if(args.FilterId == Resource.Id.filter_alliance)
                score.Score = 1;
            else if (args.FilterId == Resource.Id.filter_against)
                score.Score = 0;
            else if (args.FilterId == Resource.Id.filter_nopick)
                score.Score = -1;

            // The changed side match is serialized back into the scorecard's JSON field. No save
            // is made here.
            _workerFragment.Scorecard.SideMatchJSON = JsonConvert.SerializeObject(sidematch);

            return _workerFragment.Scorecard;
        }

        /// <summary>
        /// If a save is already running, SaveScoreAsync returns at once, so the scorecard view can
        /// open before that save ends. Its result arrives in OnActivityResult under
        /// ViewScorecardRequest.
        /// </summary>
        public async void OnFinishRoundButtonClicked(object sender, EventArgs args)
        {
            await SaveScore();

            var intent = new Intent(ApplicationContext, typeof(ScorecardActivity))
                    .PutExtra("solsavia.scorecardId", _workerFragment.Scorecard.Id);

            StartActivityForResult(intent, ViewScorecardRequest);
        }
        #endregion
        #region Private methods

        protected int GetPositionFromHoleIndex(int holeIndex)
        {
            // A null back-nine flag counts as false.
            var isBackTee = _workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();

            // Only nine-hole back-tee cards start at hole 10. For example, hole 10 gives position
            // 0, while hole 7 on an 18-hole card gives position 6.
            if (_workerFragment.Scorecard.NineHole)
            {
                if (isBackTee == false)
                    return holeIndex - 1;
                else
                    return holeIndex - 10;
            }

            return holeIndex - 1;
        }

        /// <summary>
        /// The inverse of GetPositionFromHoleIndex. For example, position 8 on a nine-hole back-tee
        /// card gives hole 18; on any other card it gives hole 9.
        /// </summary>
        protected int GetHoleIndexFromPosition(int position)
        {
            var isBackTee = _workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();

            if (_workerFragment.Scorecard.NineHole)
            {
                if (isBackTee == false)
                    return position + 1;
                else
                    return position + 10;
            }

            return position + 1;
        }
        /// <summary>
        /// The finish-round button is shown only while the current page is the card's last hole.
        /// </summary>
        private void TryDisplayConfirmScoresButton()
        {
            var position = _viewPager.CurrentItem;
            var holeIndex = GetHoleIndexFromPosition(position);

            if (IsLastHole(holeIndex))
                _finishRoundButton.Visibility = ViewStates.Visible;
            else
                _finishRoundButton.Visibility = ViewStates.Gone;
        }

        private bool IsLastHole(int holeIndex)
        {
            var isBackTee = _workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();

            // The last hole is 18 for back-tee nine-hole and full cards, and 9 for front-tee
            // nine-hole cards.
            if (_workerFragment.Scorecard.NineHole)
                return holeIndex == (isBackTee ? 18 : 9);
            else
                return holeIndex == 18;
        }


        #endregion
    }

    /// <summary>
    /// Pager adapter with one page per hole. Page fragments are cached in _pages by position plus
    /// one, so repeated GetItem calls, including those from the activity's scroll handler, return
    /// the same fragment.
    /// </summary>
    internal class ScoreEntryViewPagerAdapter : FragmentPagerAdapter
    {
        private Scorecard _scorecard;
        private Dictionary<int, BaseFragment> _pages = new Dictionary<int, BaseFragment>();
        /// <summary>
        /// Raised when any cached page's ViewScorecardClicked fires; the activity subscribes to it
        /// while resumed.
        /// </summary>
        public EventHandler<EventArgs> ScoreButtonClicked;

        public ScoreEntryViewPagerAdapter(AndroidX.Fragment.App.FragmentManager fm, Scorecard scorecard) : base(fm)
        {
            _scorecard = scorecard;
        }

        public override int Count
        {
            get
            {
                // With no scorecard the pager shows no pages.
                if (_scorecard == null)
                    return 0;

                if (!_scorecard.NineHole)
                    return 18; // total number of pages
                else
                    return 9; // total number of pages
            }
        }

        void RaiseScoreButtonclicked(object sender, EventArgs args)
        {
            ScoreButtonClicked?.Invoke(sender, args);
        }

        public override AndroidX.Fragment.App.Fragment GetItem(int position)
        {
            var currentHoleNo = position + 1;

            // A cached page is given the adapter's current scorecard before it is returned. Its
            // click subscription stays from when it was first created.
            if(_pages.ContainsKey(currentHoleNo))
            {
                var oldPageFragment = _pages[currentHoleNo];
                (oldPageFragment as ScoreEntryPageFragment).SetScorecard(_scorecard);
                return oldPageFragment;
            }

            // The page receives position plus one as its hole number, the same value used as the
            // cache key.
            var fragment = ScoreEntryPageFragment.NewInstance(position + 1, _scorecard);
            fragment.SetScorecard(_scorecard);
            fragment.ViewScorecardClicked += RaiseScoreButtonclicked;
            _pages.Add(currentHoleNo, fragment);

            return fragment;
        }

        /// <summary>
        /// Defers to the base class, which reports every page as unchanged, so a data change does
        /// not recreate pages.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object @object)
        {
            return base.GetItemPosition(@object);
        }


        /// <summary>
        /// Only replaces the field. Pages pick up the new scorecard on their next GetItem call.
        /// </summary>
        internal void SetScorecard(Scorecard scorecard)
        {
            _scorecard = scorecard;
        }
    }
}
