/*
 * Shows and edits one hole of a scorecard as a sectioned RecyclerView list. Section 0 holds the
 * primary player's row. Section 1, when present, holds a leading blank row, then one row per
 * playing partner, then a match-result row when side match is on. Events on the row holders call
 * back into the adapter, which edits the shared Scorecard in place, refreshes the running summary
 * and raises ScoreUpdated, HoleOptionsClicked or SidematchScoreUpdated for the host. The plus and
 * minus buttons write into the score field, and its TextChanged handler raises ScoreUpdated, so
 * typed and button-driven changes reach listeners through one handler.
 */
using Android;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Utils;
using Macaron.Widgets;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static Android.Views.View;
using static AndroidX.RecyclerView.Widget.RecyclerView;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class ScoreEntryPageAdapter : SectionedAdapter
    {
        /// <summary>
        /// Every bind reads this scorecard and the handlers edit it in place; ReloadData swaps in a
        /// new one.
        /// </summary>
        Scorecard _scorecard;
        /// <summary>
        /// Fixed when the adapter is built. Each hole and side-match lookup matches against it, and
        /// it goes out in the event args.
        /// </summary>
        readonly int _holeIndex;
        readonly IList<int> _filters;

        public ScoreEntryPageAdapter(Scorecard scorecard, int holeIndex)
        {
            this._scorecard = scorecard;
            this._holeIndex = holeIndex;
        }

        /// <summary>
        /// Section 0 always exists. Section 1 is added when the scorecard has any playing partners
        /// or side match is on, so there are at most two sections.
        /// </summary>
        public override int SectionCount
        {
            get
            {
                int count = 1; // player section

                if (_scorecard.HasPlayingPartners() || SideMatchOn)
                    count += 1; // playing partners and sidematch score

                return count;
            }
        }

        /// <summary>
        /// Example for section 1: two partners with side match on gives 1 + 1 + 2 = 4 rows. Any
        /// section other than 0 or 1 gives 0.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            int count = 0;
            // A null flag counts as off, the same as SideMatchOn.
            var sidematch = _scorecard.IsSideMatchOn ?? false;
            if (section == 0)
                return 1; //players

            if (section == 1)
            {
                count = 1; // scorecard owner

                if (sidematch)
                    count++; // extra count for HEADER sidematch section

                count += _scorecard.GetPlayingPartnersCount(); // playing partners

                return count;
            }

            return count;
        }

        /// <summary>
        /// In section 1, row 0 is EmptyItem, the last row is SideMatchItem when side match is on,
        /// and the rows between are partners. With the four rows above: 0 is empty, 1 and 2 are
        /// partners, 3 is side match. Without side match there are three rows: 0 empty, 1 and 2
        /// partners.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (section != 0 && positionInSection == 0)
                return ViewType.EmptyItem;

            if (section == 0)
                return ViewType.PlayerItem; // Player item

            if (section == 1)
            {
                if (positionInSection == GetItemCountInSection(section) - 1 && SideMatchOn)
                    return ViewType.SideMatchItem;
                else
                    return ViewType.PlayingPartnerItem; // playing partners
            }

            if (section == 2)
                return ViewType.SideMatchItem;

            return ViewType.EmptyItem;
        }

        public override void OnBindViewHolder(ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            // Turns the flat adapter position into (positionInSection, section), then maps it to a
            // type with the same rules the base class uses.
            var (positionInSection, section) = this.GetPositionInSection(position);
            var type = GetItemViewType(section, positionInSection);

            // The header caption switches to the side-match caption only when section 1 has no
            // partners, or for section 2. Otherwise the layout's own text stays. EmptyItem rows
            // get no binding.
            if (type == ViewType.HeaderItem)
            {
                var viewHolder = (HeaderViewHolder)holder;
                if (section == 1 && !HasPlayingPartners || section == 2)
                    viewHolder.HeaderText.Text = context.GetString(Resource.String.caption_player_side_match);
            }
            else if (type == ViewType.PlayerItem)
            {
                // In this branch type is always PlayerItem, so the row binds Entries[0].
                var entry = type == ViewType.PlayerItem ? _scorecard.Entries[0] : _scorecard.Entries[1];
                // Each entry must hold exactly one hole record with this index; Single throws when
                // there are none or several.
                var holeScore = entry.Holes.Single(h => h.HoleIndex == _holeIndex);
                var scoreSummary = _scorecard.GetScoreSummaryForPlayer(entry.ScoreEntryStageId);

                var viewHolder = (PlayerScoreEntryViewHolder)holder;
                // ScoreEntry must be set before HoleScore. The HoleScore setter runs SetDetails,
                // which reads the entry's handicap text and rewrites ScoreField. That fires
                // OnScoreTextChanged, which reads ScoreEntry.
                viewHolder.ScoreEntry = entry;
                viewHolder.HoleScore = holeScore;
                SetOverallScore(viewHolder, scoreSummary);
            }
            else if (type == ViewType.PlayingPartnerItem)
            {
                // positionInSection is used as the player number. Row 0 is the blank row, so
                // partners are looked up as 1, 2 and so on.
                var entry = _scorecard.GetEntryByPlayerNumber(positionInSection);
                var holeScore = entry.Holes.Single(h => h.HoleIndex == _holeIndex);
                var scoreSummary = _scorecard.GetScoreSummaryForPlayer(entry.ScoreEntryStageId);

                var viewHolder = (PlayerScoreEntryViewHolder)holder;
                viewHolder.ScoreEntry = entry;
                viewHolder.HoleScore = holeScore;
                SetOverallScore(viewHolder, scoreSummary);
            }
            else if (type == ViewType.SideMatchItem)
            {
                var viewHolder = (SideMatchScoreViewHolder)holder;
                // With no stored result for this hole, or a value other than 0, 1 or -1, the radio
                // group keeps whatever it showed before.
                var score = _scorecard.GetSideMatch().MatchScores.FirstOrDefault(s => s.HoleIndex == _holeIndex);
                if (score != null)
                {
                    // Check raises the group's CheckedChange, so binding a stored result can also
                    // run OnSidematchItemClick.
                    switch (score.Score)
                    {
                        case 0:
                            viewHolder.MatchScoreRadio.Check(Resource.Id.matchReselect);
                            break;
                        case 1:
                            viewHolder.MatchScoreRadio.Check(Resource.Id.matchWon);
                            break;
                        case -1:
                            viewHolder.MatchScoreRadio.Check(Resource.Id.matchLost);
                            break;
                    }
                }

                // Example: 0 shows all square, 2 shows up_by with 2, and -3 becomes "-3" with the
                // minus stripped, so down_by gets "3". OnSidematchItemClick formats the status the
                // same way.
                var matchPlayStatus = _scorecard.GetOverallMatchScores();
                viewHolder.MatchStatusText.Text = matchPlayStatus == 0 ? context.GetString(Resource.String.all_square) :
                    matchPlayStatus > 0 ? context.GetString(Resource.String.up_by, matchPlayStatus) :
                    context.GetString(Resource.String.down_by, matchPlayStatus.ToString().Replace("-", ""));
            }
        }

        /// <summary>
        /// SectionCount and the item counts are worked out again from the new scorecard, so rows
        /// can appear or vanish on rebind.
        /// </summary>
        public void ReloadData(Scorecard scorecard)
        {
            this._scorecard = scorecard;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Runs on typing and on every write the code makes to ScoreField (binding, plus, minus),
        /// since TextChanged fires on any text change. The entry is fetched again by
        /// ScoreEntryStageId from the current scorecard, so it follows the holder's current binding
        /// and any ReloadData.
        /// </summary>
        void OnScoreTextChanged(object sender, EventArgs args)
        {
            var viewHolder = sender as PlayerScoreEntryViewHolder;
            var entry = _scorecard.GetPlayerByEntryId(viewHolder.ScoreEntry.ScoreEntryStageId);
            var holeScore = entry.Holes.Single(h => h.HoleIndex == _holeIndex);

            var context = viewHolder.ItemView.Context;
            // A cleared field raises no ScoreUpdated, but the summary line is still refreshed
            // below.
            if (!String.IsNullOrEmpty(viewHolder.ScoreField.Text.ToString()))
            {
                // UpdateScore parses the text and sends it with pickup false. The hole record is
                // not written here, so the points shown come from the record as it stands.
                UpdateScore(viewHolder, entry.ScoreEntryStageId, false, viewHolder.ScoreField.Text.ToString());
                viewHolder.StablefordPoints.Text = holeScore.GetStablefordPoints().ToString();

                // After a 1 the keyboard stays open, leaving room for a second digit as in 12. Any
                // other value that parses as Int16 hides it; text that doesn't parse keeps it
                // open.
                if (Int16.TryParse(viewHolder.ScoreField.Text, out var score) && score != 1) // Dismiss Keyboard only when user enters score that is not equal to 1.
                {
                    // Dismiss Keyboard
                    var mgr = (InputMethodManager)context.GetSystemService(Context.InputMethodService);
                    mgr.HideSoftInputFromWindow(viewHolder.ScoreField.WindowToken, HideSoftInputFlags.None);
                }

            }

            var scoreSummary = _scorecard.GetScoreSummaryForPlayer(entry.ScoreEntryStageId);
            SetOverallScore(viewHolder, scoreSummary);
        }

        /// <summary>
        /// An empty field starts one under par, so par 4 gives 3. Otherwise the score drops by one:
        /// 5 becomes 4, and 1 becomes 0, which is stored as null and clears the field and the
        /// points.
        /// </summary>
        void OnMinusButtonClicked(object sender, EventArgs args)
        {
            var viewHolder = sender as PlayerScoreEntryViewHolder;
            var entry = _scorecard.GetPlayerByEntryId(viewHolder.ScoreEntry.ScoreEntryStageId);
            var holeScore = entry.Holes.Single(h => h.HoleIndex == _holeIndex);

            var context = viewHolder.ItemView.Context;

            // A missing par counts as 0.
            var par = holeScore.Par ?? 0;
            var strokeAllocation = holeScore.StrokeAllocation ?? 0;

            var strScore = viewHolder.ScoreField.Text.ToString();
            if (String.IsNullOrEmpty(strScore))
                holeScore.HoleScore = (ushort?)(--par);
            else
            {
                var score = Int32.Parse(strScore);
                score--;
                holeScore.HoleScore = score <= 0 ? (ushort?)null : (ushort)score;
            }

            // Any stroke change through the buttons clears the holder's Pickup flag.
            viewHolder.Pickup = false;
            // Writing ScoreField fires OnScoreTextChanged, which raises ScoreUpdated for a
            // non-empty value. A null score writes an empty string, since a null nullable prints
            // as empty, so nothing is raised.
            viewHolder.ScoreField.Text = holeScore.HoleScore.HasValue && holeScore.HoleScore <= 0 ? String.Empty :
                   holeScore.HoleScore.ToString();

            var points = holeScore.GetStablefordPoints();
            viewHolder.StablefordPoints.Text = holeScore.HoleScore == null ? String.Empty :
            points.ToString();


            var scoreSummary = _scorecard.GetScoreSummaryForPlayer(entry.ScoreEntryStageId);
            SetOverallScore(viewHolder, scoreSummary);
        }

        /// <summary>
        /// An empty field starts at par itself, so par 4 gives 4. Otherwise the score goes up by
        /// one, so 4 becomes 5.
        /// </summary>
        void OnPlusButtonClicked(object sender, EventArgs args)
        {
            var viewHolder = sender as PlayerScoreEntryViewHolder;
            var entry = _scorecard.GetPlayerByEntryId(viewHolder.ScoreEntry.ScoreEntryStageId);
            var holeScore = entry.Holes.Single(h => h.HoleIndex == _holeIndex);

            var context = viewHolder.ItemView.Context;

            var par = holeScore.Par ?? 0;
            var strokeAllocation = holeScore.StrokeAllocation ?? 0;

            var strScore = viewHolder.ScoreField.Text.ToString();
            if (String.IsNullOrEmpty(strScore))
                holeScore.HoleScore = (ushort)par;
            else
            {
                var score = UInt16.Parse(strScore);
                score++;
                holeScore.HoleScore = score;
                holeScore.HoleScore = score;
            }

            viewHolder.Pickup = false;

            viewHolder.ScoreField.Text =  holeScore.HoleScore.ToString();

            var points = holeScore.GetStablefordPoints();
            viewHolder.StablefordPoints.Text = holeScore.HoleScore == null ? String.Empty :
            points.ToString();


            var scoreSummary = _scorecard.GetScoreSummaryForPlayer(entry.ScoreEntryStageId);
            SetOverallScore(viewHolder, scoreSummary);
        }

        /// <summary>
        /// The score is sent as null. The pickup flag is true only when the stored score is exactly
        /// 0; a null score falls back to -2, which never equals 0, so it gives false.
        /// </summary>
        void OnHoleOptionsClicked(object sender, EventArgs args)
        {
            var viewHolder = sender as PlayerScoreEntryViewHolder;
            var entry = _scorecard.GetPlayerByEntryId(viewHolder.ScoreEntry.ScoreEntryStageId);
           
            HoleOptionsClicked?.Invoke(sender, new ScoreUpdatedEventArgs(entry.ScoreEntryStageId, _holeIndex, null, (viewHolder.HoleScore?.HoleScore ?? -2) == 0));
        }

        /// <summary>
        /// LastEnteredScoreAtHoleNo of 0 blanks the summary. Otherwise the over-par text, holes
        /// scored and Stableford text fill player_score_summary.
        /// </summary>
        void SetOverallScore(PlayerScoreEntryViewHolder viewHolder, PlayerScoreSummaryRec scoreSummary)
        {
            if (scoreSummary.LastEnteredScoreAtHoleNo == 0)
            {
                viewHolder.OverallScores.Text = String.Empty;
                return;
            }

            viewHolder.OverallScores.Text = viewHolder.ItemView.Context.GetString(Resource.String.player_score_summary,
               scoreSummary.TotalOverParText, scoreSummary.NumberOfHolesScored, scoreSummary.TotalStablefordPointsText);
        }

        void UpdateTotalScores(TextView control, string totalScoreText)
        {
            control.Text = totalScoreText;
        }

        void UpdateTotalScoreText(Button button, string totalScoreText)
        {
            button.Text = totalScoreText;
        }

        void DisplayStabelfordPoints(Scorecard.ScoreEntryRec.HoleScoreRec holeScore)
        {
            int points = holeScore.GetStablefordPoints();
        }

        /// <summary>
        /// UInt16.Parse needs plain digits in 0–65535; other text throws FormatException or
        /// OverflowException before any event is raised.
        /// </summary>
        void UpdateScore(object sender, int scoreEntryStageId, bool pickup, string score)
        {
            var overall = UInt16.Parse(score);
            RaiseScoreUpdatedEvent(sender, scoreEntryStageId, pickup, overall);
        }

        #region ScoreUpdated event
        public event EventHandler<EventArgs> ScoreButtonClicked;
        public event EventHandler<SideMatchScoreUpdatedEventArgs> SidematchScoreUpdated;
        public event EventHandler<ScoreUpdatedEventArgs> ScoreUpdated;
        public event EventHandler<ScoreUpdatedEventArgs> HoleOptionsClicked;


        /// <summary>
        /// Adds the adapter's hole index, so listeners receive the entry id, hole, score and pickup
        /// flag together.
        /// </summary>
        void RaiseScoreUpdatedEvent(object sender, int scoreEntryStageId, bool pickup, ushort? score)
        {
            ScoreUpdated?.Invoke(sender, new ScoreUpdatedEventArgs(scoreEntryStageId, _holeIndex, score, pickup));
        }

        /// <summary>
        /// FilterId is the checked radio id and Index is the handler's third argument;
        /// SideMatchScoreViewHolder always passes 0 for it.
        /// </summary>
        public class SideMatchScoreUpdatedEventArgs : EventArgs
        {
            public SideMatchScoreUpdatedEventArgs(int filterId, int index, int holeIndex)
            {
                FilterId = filterId;
                Index = index;
                HoleIndex = holeIndex;
            }

            public int FilterId { get; }
            public int Index { get; }
            public int HoleIndex { get; set; }
        }

        /// <summary>
        /// Pickup is nullable. Typing sends false, and HoleOptionsClicked sends the score-is-zero
        /// flag.
        /// </summary>
        public class ScoreUpdatedEventArgs : EventArgs
        {
            public ScoreUpdatedEventArgs(int scoreEntryStageId, int holeNo, ushort? score, bool? pickup)
            {
                HoleNo = holeNo;
                Pickup = pickup;
                Score = score;
                ScoreEntryStageId = scoreEntryStageId;
            }

            public int HoleNo { get; set; }
            public bool? Pickup { get; set; }
            public ushort? Score { get; set; }
            public int ScoreEntryStageId { get; set; }
        }
        #endregion

        /// <summary>
        /// The handlers attached in OnCreateViewHolder stay for the holder's whole life, while
        /// ScoreEntry and HoleScore change on each bind.
        /// </summary>
        class PlayerScoreEntryViewHolder : RecyclerView.ViewHolder
        {
            Scorecard.ScoreEntryRec _scoreEntry;
            Scorecard.ScoreEntryRec.HoleScoreRec _holeScore;

            /// <summary>
            /// entryId is fixed at creation from the first primary or first non-primary entry and
            /// is not updated when the holder is rebound.
            /// </summary>
            public PlayerScoreEntryViewHolder(View itemView, int entryId) : base(itemView)
            {
                this.EntryId = entryId;
                this.NameText = itemView.FindViewById<TextView>(Resource.Id.playerName);
               
                this.AllocatedStrokes = itemView.FindViewById<TextView>(Resource.Id.allocatedStrokes);
                this.PlayingHandicap = itemView.FindViewById<TextView>(Resource.Id.playingHandicap);

                this.MinusButton = itemView.FindViewById<Button>(Resource.Id.minusButton);
                this.ScoreField = itemView.FindViewById<EditText>(Resource.Id.score);
                this.PlusButton = itemView.FindViewById<Button>(Resource.Id.plusButton);
                this.StablefordPoints = itemView.FindViewById<TextView>(Resource.Id.points);
                this.OverallScores = itemView.FindViewById<TextView>(Resource.Id.runningScore);
                this.HoleOptionsButton = itemView.FindViewById<Button>(Resource.Id.holeOptionsButton);
                this.ScoreLayout = itemView.FindViewById<FrameLayout>(Resource.Id.layScore);
            }

            public Scorecard.ScoreEntryRec ScoreEntry
            {
                get { return this._scoreEntry; }
                set
                {
                    _scoreEntry = value;
                    this.NameText.Text = _scoreEntry.PlayerName;
                }
            }

            public Scorecard.ScoreEntryRec.HoleScoreRec HoleScore
            {
                get { return this._holeScore; }
                // Setting a hole record redraws the row at once through SetDetails, so ScoreEntry
                // has to be set first.
                set
                {
                    this._holeScore = value;
                    SetDetails();
                }
            }

            /// <summary>
            /// A score of 0 gets the circle_negative background; any other value or null removes
            /// the background (resource 0). Strokes read "0 strokes", "1 stroke", "2 strokes".
            /// </summary>
            private void SetDetails()
            {
                this.ScoreField.Text = _holeScore.HoleScore == null ? String.Empty : _holeScore.HoleScore.ToString();
                if ((_holeScore.HoleScore ?? -2) == 0)
                    this.ScoreLayout.SetBackgroundResource(Resource.Drawable.circle_negative);
                else
                    this.ScoreLayout.SetBackgroundResource(0);
                       

                int points = _holeScore.GetStablefordPoints();
                this.StablefordPoints.Text = _holeScore.HoleScore == null ? String.Empty : points.ToString();

                this.PlayingHandicap.Text = base.ItemView.Context.GetString(Resource.String.playing_handicap_text, _scoreEntry.CourseHandicapText);

                var strokes = _holeScore.StrokeAllocation ?? 0;
                this.AllocatedStrokes.Text = strokes == 0 ? $"0 strokes" : strokes > 1 ? $"{strokes} strokes" : $"{strokes} stroke";
            }

            public int PlayerNo { get; set; }
            public int EntryId { get; set; }
            public bool Pickup { get; set; }

            #region UI elements
            public TextView NameText { get; private set; }
            public TextView PlayingHandicap { get; private set; }
            public TextView AllocatedStrokes { get; private set; }

            public Button MinusButton { get; private set; }
            public Button PlusButton { get; private set; }
            public EditText ScoreField { get; private set; }
            public TextView StablefordPoints { get; private set; }
            public TextView OverallScores { get; private set; }
            public Button HoleOptionsButton { get; private set; }
            public FrameLayout ScoreLayout { get; private set; } 
            #endregion

        }

        /// <summary>
        /// The group's CheckedChange forwards this holder, the checked id and 0 to the handler,
        /// which OnCreateViewHolder sets to OnSidematchItemClick.
        /// </summary>
        class SideMatchScoreViewHolder : RecyclerView.ViewHolder
        {
            public SideMatchScoreViewHolder(View itemView, Action<ViewHolder, int, int> handler) : base(itemView)
            {
                this.MatchScoreRadio = itemView.FindViewById<RadioGroup>(Resource.Id.matchScoreRadio);
                this.MatchScoreRadio.CheckedChange += (object sender, RadioGroup.CheckedChangeEventArgs e) => handler(this, e.CheckedId, 0);

                this.MatchStatusText = itemView.FindViewById<TextView>(Resource.Id.sidematchStatusText);
            }

            public RadioGroup MatchScoreRadio { get; private set; }
            public TextView MatchStatusText { get; private set; }
        }

        /// <summary>
        /// AdapterPosition is read at click time, so the handler gets the row's current position
        /// even after items shift.
        /// </summary>
        class EmptyViewHolder : ViewHolder
        {
            public EmptyViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(base.AdapterPosition);
            }
        }

        /// <summary>
        /// OnCreateViewHolder falls back to this holder for any type it doesn't match, including
        /// the EmptyItem row at the top of section 1.
        /// </summary>
        class FooterViewHolder : ViewHolder
        {
            public FooterViewHolder(View itemView) : base(itemView)
            {
                this.FooterText = itemView.FindViewById<TextView>(Resource.Id.footerText);
            }

            public TextView FooterText { get; }
        }

        /// <summary>
        /// GetItemViewType produces PlayerItem, PlayingPartnerItem, SideMatchItem and EmptyItem.
        /// </summary>
        internal static class ViewType
        {
            internal const int PlayerItem = 0;
            internal const int PlayingPartnerItem = 1;
            internal const int SideMatchItem = 2;
            internal const int HeaderItem = 3;
            internal const int FooterItem = 4;
            internal const int EmptyItem = 5;
        }

        /// <summary>
        /// Finds this hole's match record, creating and adding one if it is missing. It maps the
        /// radio id to 1, 0 or -1. Any other id, such as -1 when the group is cleared, leaves Score
        /// as it was, but the side match is still saved and the event still fires.
        /// </summary>
        void OnSidematchItemClick(ViewHolder viewHolder, int filterId, int filterIndex)
        {
            var sidematch = _scorecard.GetSideMatch();
           
            var holeScore = sidematch.MatchScores.FirstOrDefault(s => s.HoleIndex == _holeIndex);
            if (holeScore == null)
            {
                holeScore = new SideMatch.MatchScore
                {
                    HoleIndex = _holeIndex
                };

                sidematch.MatchScores.Add(holeScore);
            }

            if (filterId == Resource.Id.matchWon)
                holeScore.Score = 1;
            else if (filterId == Resource.Id.matchReselect)
                holeScore.Score = 0;
            else if (filterId == Resource.Id.matchLost)
                holeScore.Score = -1;

            // The whole side match is serialized back into SideMatchJSON, so the scorecard holds
            // the change before the overall status is worked out.
            _scorecard.SideMatchJSON = JsonConvert.SerializeObject(sidematch);

            var matchPlayStatus = _scorecard.GetOverallMatchScores();
            var context = viewHolder.ItemView.Context;
            var sidematchVH = viewHolder as SideMatchScoreViewHolder;
            sidematchVH.MatchStatusText.Text = matchPlayStatus == 0 ? context.GetString(Resource.String.all_square) :
                    matchPlayStatus > 0 ? context.GetString(Resource.String.up_by, matchPlayStatus) :
                    context.GetString(Resource.String.down_by, matchPlayStatus.ToString().Replace("-", ""));

            // The sender is the adapter, not the holder.
            SidematchScoreUpdated?.Invoke(this, new SideMatchScoreUpdatedEventArgs(filterId, filterIndex, _holeIndex));
        }

        #region Interface

        public bool HasPlayingPartners => _scorecard.GetPlayingPartnersCount() > 0;

        /// <summary>
        /// A null flag counts as off.
        /// </summary>
        public bool SideMatchOn => _scorecard.IsSideMatchOn ?? false;

        public int CurrentHoleIndex => _holeIndex;
        #endregion

        public override ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);

            if (viewType == ViewType.HeaderItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.scoreentry2_section_header, parent, false);
                return new HeaderViewHolder(itemView);
            }
            else if (viewType == ViewType.PlayerItem)
            {
                // This entry only supplies the holder's EntryId; the row's player is set during
                // binding.
                var entry = this._scorecard.Entries.FirstOrDefault(p => p.IsPrimary);
                var itemView = inflater.Inflate(Resource.Layout.scoreentry2_content, parent, false);
                var viewHolder = new PlayerScoreEntryViewHolder(itemView, entry.ScoreEntryStageId);

                // The lambdas pass the holder, not the widget, as sender, because the handlers
                // cast sender to PlayerScoreEntryViewHolder.
                viewHolder.ScoreField.TextChanged += (s, e) => OnScoreTextChanged(viewHolder, e);
                viewHolder.PlusButton.Click += (s, e) => OnPlusButtonClicked(viewHolder, e);
                viewHolder.MinusButton.Click += (s, e) => OnMinusButtonClicked(viewHolder, e);
                viewHolder.HoleOptionsButton.Click += (s, e) => OnHoleOptionsClicked(viewHolder, e);

                return viewHolder;
            }
            else if (viewType == ViewType.PlayingPartnerItem)
            {
                var entry = this._scorecard.Entries.FirstOrDefault(p => !p.IsPrimary);
                var itemView = inflater.Inflate(Resource.Layout.scoreentry2_content, parent, false);
                var viewHolder = new PlayerScoreEntryViewHolder(itemView, entry.ScoreEntryStageId);

                viewHolder.ScoreField.TextChanged += (s, e) => OnScoreTextChanged(viewHolder, e);
                viewHolder.PlusButton.Click += (s, e) => OnPlusButtonClicked(viewHolder, e);
                viewHolder.MinusButton.Click += (s, e) => OnMinusButtonClicked(viewHolder, e);
                viewHolder.HoleOptionsButton.Click += (s, e) => OnHoleOptionsClicked(viewHolder, e);

                return viewHolder;
            }
            else if (viewType == ViewType.SideMatchItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.scoreentry2_sidematch_content, parent, false);
                return new SideMatchScoreViewHolder(itemView, OnSidematchItemClick);
            }
            else
            {
                var itemView = inflater.Inflate(Resource.Layout.scoreentry2_footer, parent, false);
                return new FooterViewHolder(itemView);
            }
        }
    }
}
