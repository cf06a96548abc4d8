/*
 * Feeds a sectioned RecyclerView for picking a scorecard player, and its layout depends on whether
 * a search query is set. With no query, SetPlayers' list is split by the Friends and
 * PlayersOnSameTeeTime filters into up to three sections (tee-time players, a guest row, friends),
 * each under a header. With a query, every player appears in one flat list with the matched text
 * highlighted. GetItemCountInSection, GetItemViewType, OnBindViewHolder and OnItemClick repeat the
 * same section arithmetic, so a layout change must be made in all four. Row clicks become
 * ItemClicked events carrying a player id or a guest flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Widget;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class PlayerSearchAdapter : SectionedAdapter
    {
        private readonly bool _allowsAffiliatedMembersOnly;
        /// <summary>
        /// Row kinds returned by GetItemViewType and used by OnCreateViewHolder to pick a layout;
        /// TimeslotItem and SuggestionItem share one layout and holder and differ only in which
        /// filtered list is read.
        /// </summary>
        private static class ViewType
        {
            public const int SuggestionItem = 0;
            public const int GuestItem = 1;
            public const int ResultItem = 2;
            public const int HeaderItem = 3;
            public const int TimeslotItem = 4;
        }
        /// <summary>
        /// Every candidate player: re-filtered into suggestion lists when there is no query,
        /// indexed directly when there is one. Until SetPlayers runs it is null and the list shows
        /// no data rows.
        /// </summary>
        private IList<ScorecardPlayer> _players;
        /// <summary>
        /// Null or empty means suggestion sections; anything else means search results.
        /// </summary>
        private string _query;
        private readonly string _userName;
        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>
        /// PlayerId is the clicked player's MemberOrNonAffiliateId, or 0 for the guest row, which
        /// is the only row with IsGuest true.
        /// </summary>
        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int playerId, bool isGuest)
            {
                PlayerId = playerId;
                IsGuest = isGuest;
            }

            public int PlayerId { get; set; }
            public bool IsGuest { get; set; }
        }
        public PlayerSearchAdapter(string userName, bool allowsAffiliatedMembersOnly)
        {
            _allowsAffiliatedMembersOnly = allowsAffiliatedMembersOnly;
            _userName = userName;
        }

        /// <summary>
        /// Example with 2 tee-time players and 3 friends: three sections of 3 (header + 2 players),
        /// 2 (header + guest) and 4 (header + 3 friends) rows. With no tee-time players and 3
        /// friends: header + guest, then header + 3 friends.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            if (string.IsNullOrEmpty(_query))
            {
                if (section == 0)
                {
                    // A null list is not equal to 0, so it skips this branch and the return below
                    // yields 0 rows.
                    if (PlayersOnSameTeeTime?.Count == 0)
                    {
                        // Display guest item and heading
                        return 2;
                    }

                    // Add one plus top heading
                    return PlayersOnSameTeeTime?.Count + 1 ?? 0;
                }
                else if (section == 1)
                {
                    // Section 1 is the guest block when tee-time players filled section 0, and
                    // holds friends only when section 0 was already the guest block.
                    if (Friends?.Count == 0 || PlayersOnSameTeeTime?.Count != 0)
                    {
                        // Display guest item and heading
                        return 2;
                    }

                    // Add one plus top heading
                    return Friends?.Count + 1 ?? 0;
                }
                else if (section == 2)
                {
                    // Friends after the players on the tee time and the guest item, plus top heading
                    return Friends?.Count + 1 ?? 0;
                }
            }

            return _players?.Count ?? 0;
        }

        /// <summary>
        /// Must agree with GetItemCountInSection: row 0 of each suggestion section is a header, and
        /// the rest are tee-time players, the guest row or friends depending on the section.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (!string.IsNullOrEmpty(_query))
                return ViewType.ResultItem;

            if (positionInSection == 0)
                return ViewType.HeaderItem; // Add one plus top heading

            if (section == 0)
            {
                if (PlayersOnSameTeeTime?.Count == 0)
                    return ViewType.GuestItem;
                else // Timeslot support
                    return ViewType.TimeslotItem;
            }
            else
            {
                if (section == 1 && PlayersOnSameTeeTime?.Count != 0)
                    return ViewType.GuestItem;
                else
                    return ViewType.SuggestionItem;
            }
        }

        /// <summary>
        /// Example: no tee-time players and 2 friends gives 1 + 0 + 1 = 2; the leading 1 is the
        /// section that holds either tee-time players or the guest row.
        /// </summary>
        public override int SectionCount =>
            // If there is a search query then there's only one section, otherwise we'll have suggestions.
            string.IsNullOrEmpty(_query) ? 1 + ((PlayersOnSameTeeTime?.Count ?? 0) > 0 ? 1 : 0) + ((Friends?.Count ?? 0) > 0 ? 1 : 0) : 1;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            if (string.IsNullOrEmpty(_query))
            {
                // Index 0 of each section is its header, so data rows read their list at
                // positionInSection - 1.
                var (positionInSection, section) = GetPositionInSection(position);
                var itemType = GetItemViewType(section, positionInSection);
                if (itemType == ViewType.HeaderItem)
                {
                    HeaderViewHolder viewHolder = (HeaderViewHolder)holder;
                    int resId;
                    // With tee-time players the titles run tee time, suggested, all members;
                    // without them the guest section is titled suggested and the friends section
                    // all members.
                    if (section == 0)
                        resId = PlayersOnSameTeeTime?.Count != 0 ? Resource.String.players_on_your_teetime : Resource.String.suggested;
                    else if (section == 1 && PlayersOnSameTeeTime?.Count != 0)
                        resId = Resource.String.suggested;
                    else
                        resId = Resource.String.all_members;

                    viewHolder.HeaderText.Text = context.GetString(resId);
                }
                else if (itemType == ViewType.TimeslotItem)
                {
                    SuggestionViewHolder viewHolder = (SuggestionViewHolder)holder;
                    // Each access to PlayersOnSameTeeTime or Friends builds a new filtered list
                    // from _players.
                    var player = PlayersOnSameTeeTime[positionInSection - 1];
                    viewHolder.ItemView.Clickable = viewHolder.PlayerText.Enabled = true;
                    viewHolder.PlayerText.Text = player.Name;
                }
                else if (itemType == ViewType.SuggestionItem)
                {
                    SuggestionViewHolder viewHolder = (SuggestionViewHolder)holder;
                    var player = Friends[positionInSection - 1];
                    viewHolder.ItemView.Clickable = viewHolder.PlayerText.Enabled = true;
                    viewHolder.PlayerText.Text = player.Name;
                }
                else if (itemType == ViewType.GuestItem)
                {
                    GuestViewHolder viewHolder = (GuestViewHolder)holder;
                    viewHolder.ItemView.Clickable = viewHolder.PlayerText.Enabled = true;
                }
            }
            else
            {
                // With a query there is one section and no header, so position indexes _players
                // directly.
                ResultViewHolder viewHolder = (ResultViewHolder)holder;
                var player = _players[position];
                // Only the first case-insensitive match is coloured: for name "Anna Smith" and
                // query "smi" the index is 5 and the span covers characters 5 to 8; no match
                // leaves the name plain.
                var index = player.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase);
                var sbRec = new SpannableString(player.Name);
                if (index != -1)
                    sbRec.SetSpan(new ForegroundColorSpan(viewHolder.TextColorSecondary), index, index + _query.Length,
                        SpanTypes.ExclusiveExclusive);
                viewHolder.PlayerText.SetText(sbRec, TextView.BufferType.Spannable);
                viewHolder.ItemView.Enabled = true;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
        {
            var inflater = Android.Views.LayoutInflater.FromContext(parent.Context);
            if (viewType == ViewType.ResultItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_playersearchresult, parent, false);
                return new ResultViewHolder(itemView, OnItemClick);
            }
            else if (viewType == ViewType.SuggestionItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_playersearchsuggestion, parent, false);
                return new SuggestionViewHolder(itemView, OnItemClick);
            }
            else if (viewType == ViewType.TimeslotItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_playersearchsuggestion, parent, false);
                return new SuggestionViewHolder(itemView, OnItemClick);
            }
            else if (viewType == ViewType.GuestItem)
            {
                var itemView = inflater.Inflate(Resource.Layout.row_playersearchresult_guest, parent, false);
                return new GuestViewHolder(itemView, OnItemClick);
            }
            else
            {
                var itemView = inflater.Inflate(Resource.Layout.row_section_header, parent, false);
                return new HeaderViewHolder(itemView);
            }
        }

        /// <summary>
        /// Recomputes the row type from the position so the id comes from the same list the row was
        /// bound from; the guest row leaves playerId at 0.
        /// </summary>
        void OnItemClick(int position)
        {
            var (positionInSection, section) = GetPositionInSection(position);
            var itemType = GetItemViewType(section, positionInSection);
            int playerId = 0;
            if (string.IsNullOrEmpty(_query))
            {
                // Skip the header row so the index lines up with the filtered list.
                positionInSection--;
                if (itemType == ViewType.TimeslotItem)
                    playerId = PlayersOnSameTeeTime[positionInSection]?.MemberOrNonAffiliateId ?? 0;
                else if (itemType == ViewType.SuggestionItem)
                    playerId = Friends[positionInSection]?.MemberOrNonAffiliateId ?? 0;
            }
            else
                playerId = _players[positionInSection]?.MemberOrNonAffiliateId ?? 0;

            ItemClicked?.Invoke(this, new ItemClickedEventArgs(playerId, itemType == ViewType.GuestItem));
        }

        /// <summary>
        /// The query alone switches between suggestion sections and the flat result list;
        /// NotifyDataSetChanged makes RecyclerView re-read every count and type.
        /// </summary>
        public void SetPlayers(IList<ScorecardPlayer> players, string query)
        {
            _players = players;
            _query = query;
            NotifyDataSetChanged();
        }

        private class GuestViewHolder : RecyclerView.ViewHolder
        {
            public GuestViewHolder(Android.Views.View itemView, Action<int> handler) : base(itemView)
            {
                // AdapterPosition is read at click time because a recycled holder moves between
                // positions.
                itemView.Click += (sender, e) => handler(AdapterPosition);

                PlayerText = itemView.FindViewById<TextView>(Resource.Id.rowPlayerText);

                var img = itemView.FindViewById<ImageView>(Resource.Id.rowAddPlayerImage);
                var color = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);
                // Wrapping lets DrawableCompat tint the icon with the theme's secondary text
                // colour.
                var drawable = DrawableCompat.Wrap(img.Drawable);
                DrawableCompat.SetTint(drawable, color);
                img.SetImageDrawable(drawable);
            }
            public TextView PlayerText { get; }
        }

        private class ResultViewHolder : RecyclerView.ViewHolder
        {
            public ResultViewHolder(Android.Views.View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                ClubText = itemView.FindViewById<TextView>(Resource.Id.rowClub);
                FriendImage = itemView.FindViewById<ImageView>(Resource.Id.rowFriend);
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.rowPlayerText);
                // Kept so OnBindViewHolder can colour the matched part of the name without
                // resolving the theme attribute on each bind.
                TextColorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);

                var drawable = DrawableCompat.Wrap(FriendImage.Drawable);
                DrawableCompat.SetTint(drawable, TextColorSecondary);
                FriendImage.SetImageDrawable(drawable);
            }
            public TextView ClubText { get; }
            public ImageView FriendImage { get; }
            public TextView PlayerText { get; }
            public Android.Graphics.Color TextColorSecondary { get; }
        }

        private class SuggestionViewHolder : RecyclerView.ViewHolder
        {
            public SuggestionViewHolder(Android.Views.View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.rowPlayerText);
            }
            public TextView PlayerText { get; }
        }

        // We need to filter out friends from players when we have no search query, hence this helper property.
        public IList<ScorecardPlayer> Friends => _players?.Where(p => p.IsFriendOfUser).ToList();

        /// <summary>
        /// Like Friends, a fresh filtered list on each call, null while _players is null; a player
        /// flagged both ways appears in both lists.
        /// </summary>
        public IList<ScorecardPlayer> PlayersOnSameTeeTime => _players?.Where(p => p.IsOnSameTeeTime).ToList();
    }
}
