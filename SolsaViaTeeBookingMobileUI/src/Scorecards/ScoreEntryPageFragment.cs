/*
 * Drives one page of hole-by-hole score entry: it shows one hole's details and a list of player
 * score rows, moves between holes, and offers the full scorecard, round setup, side match and
 * message of the day from a bottom sheet. The scorecard arrives as JSON in the fragment arguments
 * and is deserialised once by a retained child WorkerFragment, which then holds the working copy
 * that most handlers read. Score changes flow from ScoreEntryPageAdapter events to the hosting
 * ScoreEntryViewPagerActivity, whose returned scorecard replaces the worker's copy. OnStart sets
 * the hole index and header before OnResume decides on the finish button and reloads the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Transitions;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using Google.Android.Material.BottomSheet;
using Newtonsoft.Json;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class ScoreEntryPageFragment : BaseFragment
    {
        /// <summary>
        /// Argument key for this page's hole number, written by NewInstance and read in
        /// OnScorecardTaskComplete.
        /// </summary>
        private const string CURRENT_HOLE_INDEX = "CurrentHoleIndex";

        private AndroidX.ConstraintLayout.Widget.Group _headerGroup;
        private TextView _holeNameText;
        private TextView _playTimeText;
        private TextView _holeNumberText;
        private TextView _parText;
        private TextView _markerText;
        private TextView _distanceText;
        private TextView _strokeIndexText;
        private Android.Widget.ProgressBar _progressBar;
        private AndroidX.RecyclerView.Widget.RecyclerView _recyclerView;
        private WorkerFragment _workerFragment;
        private const string WorkerTag = "WorkerFragment";
        private Bundle _bundle;
        private IList<int> _filters;
        private Button _finishRoundButton;
        /// <summary>
        /// One-based hole index for this page, already shifted by 9 on back-9 courses, so it lies
        /// in 10..18 there.
        /// </summary>
        private int _holeIndex;
        public EventHandler<EventArgs> ViewScorecardClicked;
        public EventHandler<EventArgs> ToggleSideMatchClicked;
        public EventHandler<EventArgs> MessageOfTheDayClicked;
        public EventHandler<EventArgs> SideMatchButtonClicked;
        public EventHandler<EventArgs> ExitScorecard;
        private bool _reload;
        private LinearLayout _bottomSheetLayout;
        private BottomSheetBehavior _bottomSheetBehavior;
        private Button _viewScorecardButton;
        private Button _sideMatchButton;
        private Button _roundSetupButton;
        private Button _motdButton;
        private Button _exitScorecardButton;
        private ImageButton _prevButton;
        private ImageButton _nextButton;
        private IMenuItem _moreMenuItem;
        private PlayerHoleOptionsDialogFragment _holeOptionsDialog;
        /// <summary>
        /// Scorecard pushed in through SetScorecard; ReloadData and the message of the day read it
        /// instead of the worker's copy.
        /// </summary>
        private Scorecard _scorecard;
        private const string ScoreEntryProgressBarVisibility = "solsavia.scoreEntryProgressBarVisibility";
        /// <summary>
        /// Request codes passed to StartActivityForResult; only ViewScorecardRequest is acted on in
        /// OnActivityResult.
        /// </summary>
        private const int ViewScorecardRequest = 1;
        private const int LoadScoreRequest = 2;
        private const int RoundSetupRequest = 3;
        private const string MessageOfTheDayAlertDialog = "solsavia.MessageOfTheDayAlertDialog";
        private const string PlayerHoleOptionsDialog = "solsavia.PlayerHoleOptionsDialog";

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this._bundle = savedInstanceState;

            // Looks up an existing worker by tag first, so a recreated page reuses the retained
            // worker and its scorecard rather than adding a second one.
            this._workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (this._workerFragment == null)
            {
                this._workerFragment = new WorkerFragment(this.Arguments);
                ChildFragmentManager.BeginTransaction().Add(this._workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.score_entry_page_fragment, container, false);
            this._bottomSheetLayout = view.FindViewById<LinearLayout>(Resource.Id.bottom_sheet);
            // The bottom sheet is made hideable and starts hidden; the more menu item expands it,
            // and each sheet action hides it again.
            this._bottomSheetBehavior = BottomSheetBehavior.From(this._bottomSheetLayout);
            this._bottomSheetBehavior.Hideable = true;
            this._bottomSheetBehavior.State = BottomSheetBehavior.StateHidden;
            this._prevButton = view.FindViewById<ImageButton>(Resource.Id.prev_button);
            this._prevButton.Click += this.OnPreviousButtonClicked;
            this._nextButton = view.FindViewById<ImageButton>(Resource.Id.next_button);
            this._nextButton.Click += this.OnNextButtonClicked;
            this._viewScorecardButton = this._bottomSheetLayout.FindViewById<Button>(Resource.Id.view_scorecard_button);
            this._viewScorecardButton.Click += this.OnScoreButtonClicked;
            this._sideMatchButton = this._bottomSheetLayout.FindViewById<Button>(Resource.Id.side_match_button);
            this._sideMatchButton.Click += this.OnSideMatchButtonClicked;
            this._roundSetupButton = this._bottomSheetLayout.FindViewById<Button>(Resource.Id.round_setup_button);
            this._roundSetupButton.Click += this.OnRoundSetupButtonClicked;
            this._motdButton = this._bottomSheetLayout.FindViewById<Button>(Resource.Id.message_of_day_button);
            this._motdButton.Click += this.OnMessageOfTheDayClicked;
            this._exitScorecardButton = this._bottomSheetLayout.FindViewById<Button>(Resource.Id.exit_scorecard_button);
            this._exitScorecardButton.Click += this.OnExitScorecardClicked;
            this._headerGroup = view.FindViewById<AndroidX.ConstraintLayout.Widget.Group>(Resource.Id.score_entry_header_group);
            this._progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);
            AndroidX.ConstraintLayout.Widget.ConstraintLayout constraintLayout = view.FindViewById<AndroidX.ConstraintLayout.Widget.ConstraintLayout>(Resource.Id.score_entry_header_layout);
            this._holeNameText = constraintLayout.FindViewById<TextView>(Resource.Id.hole_name);
            this._playTimeText = constraintLayout.FindViewById<TextView>(Resource.Id.play_time);
            this._holeNumberText = constraintLayout.FindViewById<TextView>(Resource.Id.hole_number);
            this._parText = constraintLayout.FindViewById<TextView>(Resource.Id.par);
            this._markerText = constraintLayout.FindViewById<TextView>(Resource.Id.marker);
            this._distanceText = constraintLayout.FindViewById<TextView>(Resource.Id.distance);
            this._strokeIndexText = constraintLayout.FindViewById<TextView>(Resource.Id.stroke_index);
            this._recyclerView = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.score_entry_page_recycler_view);
            this._recyclerView.AddItemDecoration(new BookingEntryDividerItemDecoration(this.Context));
            this._recyclerView.SetLayoutManager(new AndroidX.RecyclerView.Widget.LinearLayoutManager(this.Context));
            this._finishRoundButton = view.FindViewById<Button>(Resource.Id.score_entry_finish_round_button);
            // The cast needs the host to be a ScoreEntryViewPagerActivity; any other host makes
            // this line throw an InvalidCastException.
            this._finishRoundButton.Click += ((ScoreEntryViewPagerActivity)this.Activity).OnFinishRoundButtonClicked;

            if (savedInstanceState != null)
            {
                // Falls back to the progress bar's current visibility when the key is absent, then
                // empties the bundle so the value is read only once.
                ViewStates viewStates = (ViewStates)savedInstanceState.GetInt(ScoreEntryProgressBarVisibility, (int)this._progressBar.Visibility);
                this.SetScoreEntryProgressBarVisibility(viewStates == ViewStates.Visible);
                savedInstanceState.Clear();
            }

            // Without this flag OnCreateOptionsMenu is not called and the bottom sheet cannot be
            // opened.
            this.HasOptionsMenu = true;

            return view;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // Empties the bundle after the base call, so nothing written by the base class
            // survives into the saved state.
            outState.Clear();
        }

        private void OnPreviousButtonClicked(object sender, EventArgs e)
        {
            // On a nine-hole back-9 round the first hole is 10, so going back stops there as well
            // as at hole 1.
            var back9 = this._workerFragment.Scorecard.NineHole && this._workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();
            if (this._holeIndex == 1 || (back9 && this._holeIndex == 10))
            {
                return;
            }

            ((ScoreEntryViewPagerActivity)this.Activity).SetCurrentPage(this._holeIndex - 1);
        }

        private void OnNextButtonClicked(object sender, EventArgs e)
        {
            var nineHole = this._workerFragment.Scorecard.NineHole;
            // Stops at 9 for nine-hole rounds and at 18 in every case; a back-9 nine-hole round
            // runs 10..18, so it stops at 18.
            if ((nineHole && this._holeIndex == 9) || this._holeIndex == 18)
            {
                return;
            }

            ((ScoreEntryViewPagerActivity)this.Activity).SetCurrentPage(this._holeIndex + 1);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Only an Ok result from the scorecard screen is handled; the extra decides between
            // returning to a hole and closing the score entry activity.
            if (requestCode == ViewScorecardRequest && resultCode == (int)Result.Ok)
            {
                if (data.HasExtra("solsavia.navigateToScoreEntry"))
                {
                    this.OnViewScorecardCompletedResult(data);
                }
                else
                {
                    Activity.Finish();
                }
            }
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // OnStart runs before OnResume, so _holeIndex is set here before
            // TryDisplayConfirmScoresButton reads it.
            this.OnScorecardTaskComplete();
            Toast.MakeText(this.Context, Resource.String.score_not_sent_your_connection_is_unstable_please_make_sure_that_you_are_logged_into_the_internet, ToastLength.Long);
        }

        public override void OnResume()
        {
            base.OnResume();
            this.TryDisplayConfirmScoresButton();
            this.ReloadData();            
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.score_entry_more_menu, menu);
            // Keeps the first item of the inflated menu.
            this._moreMenuItem = menu.GetItem(0);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.score_entry_more_menu_item)
            {
                // The side match label is refreshed just before the sheet opens, so it matches the
                // current IsSideMatchOn value; returning true consumes the click.
                if (this._bottomSheetBehavior.State != BottomSheetBehavior.StateExpanded)
                {
                    this._sideMatchButton.Text = GetString(this._workerFragment.Scorecard.IsSideMatchOn.GetValueOrDefault() ? Resource.String.score_entry_sidematch_button : Resource.String.score_entry_turn_sidematch_on);
                    this._bottomSheetBehavior.State = BottomSheetBehavior.StateExpanded;
                }
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void SetScorecard(Scorecard scorecard)
        {
            this._scorecard = scorecard;
        }

        public void Reload(bool reload)
        {
            this._reload = reload;
        }

        public void ReloadData()
        {
            // Prefers the scorecard given through SetScorecard and falls back to the worker's copy
            // when none was set.
            this.CreateAdapterIfNeeded().ReloadData(this._scorecard ?? this._workerFragment.Scorecard);
        }

        private ScoreEntryPageAdapter CreateAdapterIfNeeded()
        {
            // Reuses the adapter already attached to the list; otherwise it builds one for this
            // hole from the worker's scorecard and subscribes the three adapter events before
            // attaching it.
            var adapter = this._recyclerView?.GetAdapter() as ScoreEntryPageAdapter;
            if (adapter != null)
            {
                return adapter;
            }
            adapter = new ScoreEntryPageAdapter(this._workerFragment.Scorecard, this._holeIndex);
            adapter.ScoreUpdated += this.OnScoreUpdated;
            adapter.SidematchScoreUpdated += this.OnSidematchScoreUpdated;
            adapter.HoleOptionsClicked += this.OnHoleOptionsClicked;
            this._recyclerView.SetAdapter(adapter);
            return adapter;
        }

        private void OnViewScorecardCompletedResult(Intent data)
        {
            var scorecardId = data.GetIntExtra("solsavia.scorecardId", 0);
            var navigationIntended = data.GetBooleanExtra("solsavia.navigateToScoreEntry", false);
            if (navigationIntended)
            {
                // Defaults to hole 1 when the extra is absent.
                var holeIndex = data.GetIntExtra("solsavia.holeIndex", 1);
                ((ScoreEntryViewPagerActivity)this.Activity).SetCurrentPage(holeIndex);
            }
        }

        public void OnScorecardTaskComplete()
        {
            // Example: an argument of 3 on a back-9 course gives hole index 12; with no argument
            // the index starts at 1, or 10 on back-9.
            this._holeIndex = this.Arguments.GetInt(CURRENT_HOLE_INDEX, 1);
            if (this._workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault())
            {
                this._holeIndex += 9;
            }

            // The header comes from the first entry's holes; Single throws if that entry has zero
            // or several holes with this index.
            var hole = this._workerFragment.Scorecard.Entries[0].Holes.Single(h => h.HoleIndex == this._holeIndex);
            var scorecard = this._workerFragment.Scorecard;

            this._holeNameText.Text = hole.HoleName;
            this._playTimeText.Text = hole.PlayTimeMinutes.HasValue ? this.GetString(Resource.String.player_play_time_minutes_long, hole.PlayTimeMinutes.Value) : null; 
            this._holeNumberText.Text = hole.Alias.ToOrdinal();
            // A missing par or stroke index is passed to the format string as null instead of a
            // number.
            this._parText.Text = this.GetString(Resource.String.game_pars_for_x, hole.Par.HasValue ? (Java.Lang.Object)hole.Par.Value : null);
            this._markerText.Text = this._workerFragment.Scorecard.Club.Course.Marker.MarkerName;
            this._distanceText.Text = this.GetString(Resource.String.player_distance_metric, (Java.Lang.Object)hole.DistanceToPinMeters);
            this._strokeIndexText.Text = GetString(Resource.String.player_stroke_index, hole.StrokeIndex.HasValue ? (Java.Lang.Object)hole.StrokeIndex.Value : null);

            // Attaches an adapter the same way as CreateAdapterIfNeeded when none is set yet; the
            // header is now filled, so the loading bar is hidden below.
            var adapter = this._recyclerView.GetAdapter() as ScoreEntryPageAdapter;
            if (adapter == null)
            {
                adapter = new ScoreEntryPageAdapter(this._workerFragment.Scorecard, this._holeIndex);
                adapter.ScoreUpdated += this.OnScoreUpdated;
                adapter.SidematchScoreUpdated += this.OnSidematchScoreUpdated;
                adapter.HoleOptionsClicked += this.OnHoleOptionsClicked;
                this._recyclerView.SetAdapter(adapter);
            }

            this.Activity.Title = scorecard.Club.ClubName;
            this.SetScoreEntryProgressBarVisibility(false);
        }

        private void OnHoleOptionsClicked(object sender, ScoreEntryPageAdapter.ScoreUpdatedEventArgs args)
        {
            var player = this._workerFragment.Scorecard.GetPlayerByEntryId(args.ScoreEntryStageId);
            // The dialog gets the entry id, hole number, player name and pickup flag, with a
            // missing pickup treated as false, and reports back through HoleOptionsDialogHandler.
            this._holeOptionsDialog = new PlayerHoleOptionsDialogFragment(args.ScoreEntryStageId, args.HoleNo, player.PlayerName, args.Pickup.GetValueOrDefault())
                .SetHandler(this.HoleOptionsDialogHandler);
            this._holeOptionsDialog.Show(this.FragmentManager, PlayerHoleOptionsDialog);
        }

        private void HoleOptionsDialogHandler(ScoreEntryPageAdapter.ScoreUpdatedEventArgs args)
        {
            // Writes the chosen score into the player's hole, forwards it to OnScoreUpdated so the
            // activity records it, then closes the dialog and redraws the rows from the worker's
            // current scorecard.
            var player = this._workerFragment.Scorecard.GetPlayerByEntryId(args.ScoreEntryStageId);
            var hole = player.Holes.FirstOrDefault(h => h.HoleIndex == args.HoleNo);
            hole.HoleScore = args.Score;
            this.OnScoreUpdated(this, args);
            this._holeOptionsDialog.Dismiss();
            this.CreateAdapterIfNeeded().ReloadData(this._workerFragment.Scorecard);
        }

        private async void OnScoreButtonClicked(object sender, EventArgs e)
        {
            this.HideBottomSheet();
            // The save is left to subscribers when any are attached; the activity saves only when
            // nobody handles the event. The scorecard screen then opens, and its result is handled
            // in OnActivityResult.
            this.ViewScorecardClicked?.Invoke(sender, new EventArgs());
            if (this.ViewScorecardClicked == null)
            {
                await (this.Activity as ScoreEntryViewPagerActivity)?.SaveScore();
            }

            var intent = new Intent(this.Activity.ApplicationContext, typeof(ScorecardActivity));
            intent.PutExtra("solsavia.scorecardId", this._workerFragment.Scorecard.Id);
            this.StartActivityForResult(intent, ViewScorecardRequest);
        }
        private void OnMessageOfTheDayClicked(object sender, EventArgs e)
        {
            // Reads _scorecard, the copy set through SetScorecard, and does nothing when the
            // message is empty or whitespace.
            if (String.IsNullOrWhiteSpace(this._scorecard.ScorecardSettings.MessageOfTheDay))
            {
                return;
            }
            this.HideBottomSheet();
            var dialogFragment = AlertDialogFragment.Create(this._scorecard.ScorecardSettings.MessageOfTheDay);
            dialogFragment.Show(FragmentManager, MessageOfTheDayAlertDialog);            
        }

        private void OnExitScorecardClicked(object sender, EventArgs e)
        {
            this.Activity.Finish();
        }

        private void OnRoundSetupButtonClicked(object sender, EventArgs e)
        {
            this.HideBottomSheet();
            var intent = new Intent(this.Context, typeof(SecondaryActivity));
            // Round setup receives the worker's scorecard as JSON plus an edit-mode flag, and the
            // content fragment type name tells SecondaryActivity what to show.
            intent.PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(this._workerFragment.Scorecard));
            intent.PutExtra("solsavia.scorecard.isEditMode", true);
            intent.PutExtra(Constants.ContentFragment, typeof(RoundSetupFragment).FullName);
            this.Activity.Finish();
            this.StartActivityForResult(intent, RoundSetupRequest);
        }

        private void OnSideMatchButtonClicked(object sender, EventArgs e)
        {
            this.HideBottomSheet();           
            // Toggles the worker's copy first, so the activity, the redrawn rows and event
            // listeners all see the new side match state.
            this._workerFragment.ToggleSideMatch();

            (this.Activity as ScoreEntryViewPagerActivity)?.ToggleSideMatch(this._workerFragment.Scorecard.IsSideMatchOn.GetValueOrDefault());
            this.CreateAdapterIfNeeded().ReloadData(this._workerFragment.Scorecard);
            this.SideMatchButtonClicked?.Invoke(sender, e);
        }

        private void HideBottomSheet()
        {
            this._bottomSheetBehavior.State = BottomSheetBehavior.StateHidden;
        }

        private void OnSidematchScoreUpdated(object sender, ScoreEntryPageAdapter.SideMatchScoreUpdatedEventArgs e)
        {
            // The scorecard returned by the activity becomes the worker's copy, so later reads on
            // this page use the activity's updated version.
            this._workerFragment.Scorecard = (this.Activity as ScoreEntryViewPagerActivity)?.OnSidematchScoreUpdated(e);
        }

        private void OnScoreUpdated(object sender, ScoreEntryPageAdapter.ScoreUpdatedEventArgs e)
        {
            this._workerFragment.Scorecard = (this.Activity as ScoreEntryViewPagerActivity)?.OnScoreUpdated(e);
        }

        /// <summary>
        /// The hole number passed in is the page's position-based number; OnScorecardTaskComplete
        /// adds 9 for back-9 courses. The scorecard travels as JSON and the worker removes it once
        /// read.
        /// </summary>
        public static ScoreEntryPageFragment NewInstance(int holeIndex, Scorecard scorecard)
        {
            var f = new ScoreEntryPageFragment();
            var b = new Bundle();
            b.PutInt(ScoreEntryPageFragment.CURRENT_HOLE_INDEX, holeIndex);
            b.PutString("solsavia.scorecard", JsonConvert.SerializeObject(scorecard));
            f.Arguments = b;
            return f;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Slide transitions are set only on Android 5.0 and later: entering slides from the
            // end edge, exiting toward the start edge.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                this.EnterTransition = new Slide((int)Android.Views.GravityFlags.End);
                this.ExitTransition = new Slide((int)Android.Views.GravityFlags.Start);
            }
        }

        /// <summary>
        /// Maps a zero-based page position to a hole index: position 0 gives 10 on a nine-hole
        /// back-9 round and 1 in every other case.
        /// </summary>
        protected int GetHoleIndexFromPosition(int position)
        {
            var back9 = this._workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();
            return this._workerFragment.Scorecard.NineHole ? back9 ? position + 10 : position + 1 : position + 1;
        }

        private void TryDisplayConfirmScoresButton()
        {
            // Called from OnResume, so the finish round button appears only while this page shows
            // the round's last hole.
            if (this.IsLastHole(this._holeIndex))
            {
                this._finishRoundButton.Visibility = ViewStates.Visible;
            }
            else
            {
                this._finishRoundButton.Visibility = ViewStates.Gone;
            }
        }

        private bool IsLastHole(int holeIndex)
        {
            // The last hole is 18 for full rounds and for back-9 nine-hole rounds, and 9 for
            // front-nine rounds.
            var back9 = this._workerFragment.Scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();
            return this._workerFragment.Scorecard.NineHole ? (back9 ? 18 : 9) == holeIndex : holeIndex == 18;
        }

        private void SetScoreEntryProgressBarVisibility(bool visible)
        {
            // The header and the progress bar are never visible together: the bar replaces the
            // header while loading.
            this._headerGroup.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
            this._progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Child fragment kept across configuration changes that owns the working scorecard for its
        /// parent page.
        /// </summary>
        private class WorkerFragment : BaseFragment
        {
            private Scorecard _scorecard;
            private Bundle _bundle;

            public WorkerFragment(Bundle arguments)
            {
                this._bundle = arguments;
            }

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                // Retaining the instance keeps the deserialised scorecard across activity
                // recreation, so the JSON does not need to be read again.
                this.RetainInstance = true;
                this.Scorecard = this.GetScorecardFromState();
            }

            public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
            {
                return base.OnCreateView(inflater, container, savedInstanceState);
            }

            public Scorecard GetScorecardFromState()
            {
                // Deserialises the scorecard from the parent's arguments and removes the key, so
                // later calls return the cached copy; with no key and nothing cached it returns
                // null.
                var scorecardJson = this.ParentFragment?.Arguments?.GetString("solsavia.scorecard");
                if (scorecardJson != null)
                {
                    this._scorecard = JsonConvert.DeserializeObject<Scorecard>(scorecardJson);
                    this.ParentFragment?.Arguments.Remove("solsavia.scorecard");
                }
                return this._scorecard;
            }

            public void ToggleSideMatch()
            {
                this.Scorecard.IsSideMatchOn = !this.Scorecard.IsSideMatchOn.GetValueOrDefault();
            }

            public Scorecard Scorecard
            {
                get
                {
                    // Lazily loads from the parent's arguments when nothing is cached, covering
                    // reads before OnCreate has run.
                    if (this._scorecard == null)
                    {
                        this._scorecard = this.GetScorecardFromState();
                    }
                    return this._scorecard;
                }
                set
                {
                    this._scorecard = value;
                }
            }

            private ScoreEntryViewPagerActivity Activity => base.Activity as ScoreEntryViewPagerActivity;
            private ScoreEntryPageFragment ParentFragment => base.ParentFragment as ScoreEntryPageFragment;
            public IScorecardService ScorecardService { get; set; }
        }
    }   
}
