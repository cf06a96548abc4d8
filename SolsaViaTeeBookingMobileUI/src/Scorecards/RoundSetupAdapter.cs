/*
 * Feeds a fixed two-section RecyclerView for setting up a round from a Scorecard. Section 0 is a
 * header and the row for player number 0; section 1 is a header, one slot per allowed partner and
 * a footer, and each slot's index in the section is the player number it shows. GetItemViewType
 * asks the scorecard whether that player exists to choose between a filled player row and a
 * tappable empty row, whose clicks are raised as ItemClicked with the slot index. SetScorecard
 * swaps the scorecard and redraws every row.
 */
using System;
using System.Collections.Generic;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using SolsaVia.Utils;
using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    internal class RoundSetupAdapter : SectionedAdapter
    {
        private Scorecard _scorecard;
        /// <summary>
        /// Footer error texts keyed by section + 1; while this is null every footer stays hidden.
        /// </summary>
        private IDictionary<int, string> _errorMessages;

        internal static class ViewType
        {
            internal const int PlayerItem = 0;
            internal const int EmptyItem = 1;
            internal const int HeaderItem = 2;
            internal const int FooterItem = 3;
        }

        private class RoundSetupPlayerViewHolder : RecyclerView.ViewHolder
        {
            public RoundSetupPlayerViewHolder(Android.Views.View itemView) : base(itemView)
            {
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.rowPlayerText);

                HandicapText = itemView.FindViewById<TextView>(Resource.Id.rowHandicap);
            }
            public TextView PlayerText { get; }

            public TextView HandicapText { get; set; }
        }

        private class EmptyViewHolder : RecyclerView.ViewHolder
        {
            public EmptyViewHolder(Android.Views.View itemView, Action<int> handler)
                : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
            }
        }

        private class FooterViewHolder : RecyclerView.ViewHolder
        {
            public FooterViewHolder(Android.Views.View itemView) : base(itemView)
            {
                FooterText = itemView.FindViewById<TextView>(Resource.Id.rowFooterText);
            }
            public TextView FooterText { get; }
        }

        /// <summary>
        /// Position is the index inside the row's section, so in section 1 it equals the partner's
        /// player number.
        /// </summary>
        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int position)
            {
                Position = position;
            }
            public int Position { get; }
        }

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        public RoundSetupAdapter(Scorecard scorecard)
        {
            _scorecard = scorecard;
        }

        public override int SectionCount => 2;

        /// <summary>
        /// Section 0: header + player 0 = 2 rows. Section 1: header + partners + footer; with
        /// GetMaxAllowedPartners() of 3 that is 5 rows, slots at 1 to 3 and the footer at 4.
        /// Section 1 needs a non-null scorecard.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            int count = 2;
            if (section == 1)
            {
                count += _scorecard.GetMaxAllowedPartners();
            }
            return count;
        }

        public override int GetItemViewType(int section, int positionInSection)
        {
            int count = GetItemCountInSection(section);
            if (positionInSection == 0)
            {
                return ViewType.HeaderItem;
            }
            if (section == 1)
            {
                // The footer is checked before the player lookup so the last row is never treated
                // as a slot.
                if (positionInSection == count - 1)
                {
                    return ViewType.FooterItem;
                }
                // Slot n shows player number n, so a missing player turns the slot into an add
                // row.
                if (!_scorecard.PlayerExists(positionInSection))
                {
                    return ViewType.EmptyItem;
                }
                return ViewType.PlayerItem;
            }
            if (positionInSection == 2) // Last one
            {
                return ViewType.FooterItem;
            }
            // GetItemCountInSection(0) does not read _scorecard, so section 0 reaches this point
            // with a null scorecard and shows an empty row.
            if (_scorecard == null)
            {
                return ViewType.EmptyItem;
            }
            return ViewType.PlayerItem;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            var (positionInSection, section) = GetPositionInSection(position);
            var itemType = GetItemViewType(section, positionInSection);

            if (itemType == ViewType.PlayerItem)
            {
                RoundSetupPlayerViewHolder viewHolder = (RoundSetupPlayerViewHolder)holder;
                // Section 0 always shows player number 0; in section 1 the slot index is the
                // player number.
                Scorecard.ScoreEntryRec entry = section == 0
                    ? _scorecard.GetEntryByPlayerNumber(0) : _scorecard.GetEntryByPlayerNumber(positionInSection);
                // Without an entry the row's texts are left as they were.
                if (entry != null)
                {
                    viewHolder.PlayerText.Text = entry.PlayerName;
                    viewHolder.HandicapText.Text = context.GetString(
                      Resource.String.formatted_playing_handicap, ScorecardUtils.GetPlayingHandicapText(entry.CourseHandicap));
                }
            }
            else if (itemType == ViewType.FooterItem)
            {
                // Keys start at 1, so section 1's footer reads key 2.
                int pos = section + 1;
                bool hasErrorMessage = _errorMessages?.ContainsKey(pos) ?? false;

                FooterViewHolder viewHolder = (FooterViewHolder)holder;
                viewHolder.FooterText.Visibility = hasErrorMessage ? ViewStates.Visible : ViewStates.Gone;
                if (hasErrorMessage)
                {
                    viewHolder.FooterText.Text = _errorMessages[pos];
                }
            }
            else if (itemType == ViewType.HeaderItem)
            {
                HeaderViewHolder viewHolder = (HeaderViewHolder)holder;
                viewHolder.HeaderText.Text = section == 0
                    ? context.GetString(Resource.String.teetime)
                    : context.GetString(Resource.String.round_setup_your_partners);
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);

            if (viewType == ViewType.PlayerItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_teetimeplayer, parent, false);
                return new RoundSetupPlayerViewHolder(itemView);
            }
            else if (viewType == ViewType.EmptyItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_player_add, parent, false);
                return new EmptyViewHolder(itemView, OnItemClick);
            }
            else if (viewType == ViewType.FooterItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_footer, parent, false);
                return new FooterViewHolder(itemView);
            }
            else
            {
                var itemView = inflater.Inflate(Resource.Layout.row_section_header, parent, false);
                return new HeaderViewHolder(itemView);
            }
        }

        /// <summary>
        /// Every row is refreshed because both the partner count and which slots are filled can
        /// change.
        /// </summary>
        public void SetScorecard(Scorecard scorecard)
        {
            _scorecard = scorecard;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The section is discarded, so listeners receive only the index inside the section.
        /// </summary>
        void OnItemClick(int position)
        {
            var (positionInSection, _) = GetPositionInSection(position);
            ItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection));
        }
    }
}
