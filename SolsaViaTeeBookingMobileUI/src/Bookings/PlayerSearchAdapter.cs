/*
 * Drives a player picker list in two modes chosen by the current query. With a null or empty query
 * it shows three sections, each led by a header: the name given to the constructor, a guest row,
 * and the players as suggestions. With a query it shows one headerless section of results, each
 * name highlighting the matched text. SetPlayers replaces the list and query together, and counts,
 * view types and binding are all derived from that pair. Clicks are mapped back to a section and
 * an index within it before ItemClicked is raised.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using Macaron.Widgets;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;
using System;
using System.Collections.Generic;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class PlayerSearchAdapter : SectionedAdapter
    {
        /// <summary>
        /// When true, the guest row is shown disabled and cannot be clicked.
        /// </summary>
        readonly bool _allowsAffiliatedMembersOnly;

        IList<Player> _players;
        string _query;
        readonly string _userName;

        public PlayerSearchAdapter(string userName, bool allowsAffiliatedMembersOnly)
        {
            _allowsAffiliatedMembersOnly = allowsAffiliatedMembersOnly;
            _userName = userName;
        }

        /// <summary>
        /// Without a query, sections 0 and 1 hold a header plus one row each, and section 2 holds a
        /// header plus one row per player, or no rows at all while players is null. With a query,
        /// the single section has one row per player. Example: an empty query and 5 players give 2,
        /// 2 and 6 rows.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            if (string.IsNullOrEmpty(_query))
            {
                return section != 2 ? 2 : _players != null ? _players.Count + 1 : 0;
            }

            return _players?.Count ?? 0;
        }

        /// <summary>
        /// Only suggestion mode has headers, always at position 0 of a section.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (string.IsNullOrEmpty(_query))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                // Sections 0 and 2 share the suggestion row type.
                return section == 1 ? ViewType.GuestItem : ViewType.SuggestionItem;
            }

            return ViewType.ResultItem;
        }

        public override int SectionCount => string.IsNullOrEmpty(_query) ? 3 : 1;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            if (string.IsNullOrEmpty(_query))
            {
                // Converts the flat adapter position into a section and an index inside it, which
                // the header offset below relies on.
                var (positionInSection, section) = GetPositionInSection(position);
                var viewType = GetItemViewType(section, positionInSection);

                if (viewType == ViewType.HeaderItem)
                {
                    var headerHolder = (HeaderViewHolder)holder;
                    headerHolder.HeaderText.Text = context.GetString(section == 0 ? Resource.String.player_recent : section == 1 ? Resource.String.player_guests : Resource.String.player_affiliates);
                    return;
                }

                if (viewType == ViewType.SuggestionItem)
                {
                    var playerHolder = (SuggestionViewHolder) holder;

                    // Enabled and clickable are set back to true explicitly because this holder
                    // may have been disabled while bound to a non-bookable player.
                    if (section == 0)
                    {
                        playerHolder.ItemView.Clickable = playerHolder.PlayerText.Enabled = true;
                        playerHolder.PlayerText.Text = _userName;
                        return;
                    }

                    // Minus one skips the section header, so the first player sits at
                    // positionInSection 1.
                    var player = _players[positionInSection - 1];

                    playerHolder.ItemView.Clickable = player.IsBookable;
                    playerHolder.PlayerText.Enabled = player.IsBookable;
                    playerHolder.PlayerText.Text = player.Name;

                    return;
                }

                if (viewType == ViewType.GuestItem)
                {
                    var guestHolder = (GuestViewHolder) holder;
                    guestHolder.ItemView.Clickable = guestHolder.PlayerText.Enabled = !_allowsAffiliatedMembersOnly;
                }

                return;
            }

            // Result mode has a single section and no header, so the flat position is the player
            // index.
            var resultHolder = (ResultViewHolder) holder;
            var itemResult = _players[position];

            // Only the first case-insensitive match is highlighted. For "Anna Smith" and query
            // "sm", the match starts at 5 and the span covers 5 to 7, the "Sm".
            var queryPosition = itemResult.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase);
            var spannableString = new SpannableString(itemResult.Name);

            if (queryPosition != -1)
            {
                spannableString.SetSpan(
                    new ForegroundColorSpan(resultHolder.TextColorSecondary),
                    queryPosition,
                    queryPosition + _query.Length,
                    SpanTypes.ExclusiveExclusive);
            }

            resultHolder.PlayerText.SetText(spannableString, Android.Widget.TextView.BufferType.Spannable);
            resultHolder.ClubText.Text = itemResult.Club?.Name;
            // A null or empty club name removes the club line from the layout.
            resultHolder.ClubText.Visibility = string.IsNullOrEmpty(itemResult.Club?.Name) ? ViewStates.Gone : ViewStates.Visible;
            // Invisible rather than Gone keeps the icon's space reserved whether or not it shows.
            resultHolder.FriendImage.Visibility = itemResult.IsFriend ? ViewStates.Visible : ViewStates.Invisible;
            // Non-bookable results are disabled through Enabled, unlike suggestions, which also
            // set Clickable.
            resultHolder.ItemView.Enabled = itemResult.IsBookable;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutInflater = LayoutInflater.FromContext(parent.Context);

            if (viewType == ViewType.ResultItem)
            {
                return new ResultViewHolder(
                    layoutInflater.Inflate(
                        Resource.Layout.item_players_search_result,
                        parent,
                        false),
                    OnItemClick);
            }

            if (viewType == ViewType.SuggestionItem)
            {
                return new SuggestionViewHolder(
                    layoutInflater.Inflate(Resource.Layout.item_players_search_suggestion, parent, false),
                    OnItemClick);
            }

            if (viewType == ViewType.GuestItem)
            {
                return new GuestViewHolder(
                    layoutInflater.Inflate(Resource.Layout.item_players_search_guest, parent, false),
                    OnItemClick);
            }
            
            // HeaderItem and any other unlisted type fall through to a header row, which gets no
            // click handler.
            return new HeaderViewHolder(layoutInflater.Inflate(Resource.Layout.item_section_header, parent, false));
        }

        void OnItemClick(int position)
        {
            // In suggestion mode the index drops by one to skip the header, so the name row, the
            // guest row and the first player each report index 0 in their sections. In result mode
            // the index is the player index in section 0.
            var (convertedPosition, section) = GetPositionInSection(position);

            if (string.IsNullOrEmpty(_query))
            {
                convertedPosition--;
            }

            ItemClicked?.Invoke(this, new ItemClickedEventArgs(section, convertedPosition));
        }

        public void SetPlayers(IList<Player> players, string query)
        {
            // Both values change together because counts, view types and binding all depend on the
            // query as well as the list; NotifyDataSetChanged rebinds every row.
            _players = players;
            _query = query;

            NotifyDataSetChanged();
        }

        public new event EventHandler<ItemClickedEventArgs> ItemClicked;

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int section, int positionInSection)
            {
                PositionInSection = positionInSection;
                Section = section;
            }

            public int PositionInSection { get; }
            public int Section { get; }
        }

        private class GuestViewHolder : RecyclerView.ViewHolder
        {
            public GuestViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);

                PlayerText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.player);

                var imageView = itemView.FindViewById<Android.Widget.ImageView>(Resource.Id.image);
                // Tints the guest icon with the theme's secondary text color; Wrap returns a
                // drawable that SetTint works on, which is then set back on the image.
                var colorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);
                var drawable = DrawableCompat.Wrap(imageView.Drawable);
                DrawableCompat.SetTint(drawable, colorSecondary);
                imageView.SetImageDrawable(drawable);
            }

            public Android.Widget.TextView PlayerText { get; }
        }

        class ResultViewHolder : RecyclerView.ViewHolder
        {
            public ResultViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);

                ClubText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.club);
                FriendImage = itemView.FindViewById<Android.Widget.ImageView>(Resource.Id.friend);
                PlayerText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.player);
                // Kept so OnBindViewHolder can color the matched query text with the same color
                // that tints the friend icon.
                TextColorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);

                var friendDrawable = DrawableCompat.Wrap(FriendImage.Drawable);
                DrawableCompat.SetTint(friendDrawable, TextColorSecondary);
                FriendImage.SetImageDrawable(friendDrawable);
            }

            public Android.Widget.TextView ClubText { get; }
            public Android.Widget.ImageView FriendImage { get; }
            public Android.Widget.TextView PlayerText { get; }
            public Android.Graphics.Color TextColorSecondary { get; }
        }

        class SuggestionViewHolder : RecyclerView.ViewHolder
        {
            public SuggestionViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);

                PlayerText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.player);
            }

            public Android.Widget.TextView PlayerText { get; }
        }

        static class ViewType
        {
            public const int SuggestionItem = 0;
            public const int GuestItem = 1;
            public const int ResultItem = 2;
            /// <summary>
            /// Also the fallback type in OnCreateViewHolder.
            /// </summary>
            public const int HeaderItem = 3;
        }
    }
}
