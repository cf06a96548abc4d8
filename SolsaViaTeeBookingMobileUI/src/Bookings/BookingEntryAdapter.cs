/*
 * Shows a fixed number of player slots in a RecyclerView. Each slot is one section of three rows:
 * a header with the slot number, a content row and a footer for an error message. The content row
 * shows a booked entry, an automatic booking entry or a clickable empty placeholder. Regular
 * booking entries decide it whenever they are set; otherwise the automatic ones do. Sections are
 * zero-based while entry indexes and error keys are one-based, so section 0 matches entries with
 * Index 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using SolsaVia.Core.Entities;

using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class BookingEntryAdapter : SectionedAdapter
    {
        /// <summary>
        /// One section per possible player, so maxPlayerCount slots are shown even when fewer
        /// entries exist.
        /// </summary>
        public BookingEntryAdapter(int maxPlayerCount)
        {
            SectionCount = maxPlayerCount;
        }

        public override int GetItemCountInSection(int section)
        {
            // we have header, content, footer as an item in one section, so the item count is tripled.
            return 3;
        }

        /// <summary>
        /// Position 0 is always the header and 2 the footer; only position 1 depends on data.
        /// Example: section 2 with a booked entry whose Index is 3 yields BookingEntryItem,
        /// otherwise EmptyItem.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (positionInSection == 0)
            {
                return ViewType.HeaderItem;
            }
            else if (positionInSection == 2)
            {
                return ViewType.FooterItem;
            }

            // Regular entries win whenever the list is non-null, even if it is empty. A null
            // automatic list makes the null-conditional Any give null, which is not true, so it
            // yields EmptyItem.
            if (_bookingEntries != null)
            {
                return _bookingEntries.Any(e => e.Index == section + 1 && e.Booked) ? ViewType.BookingEntryItem : ViewType.EmptyItem;
            }
            else
            {
                return _autoBookingEntries?.Any(e => e.Index == section + 1 && !e.Deleted) == true ? ViewType.AutoBookingEntryItem : ViewType.EmptyItem;
            }
        }

        public override int SectionCount { get; }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;

            // The view type is recomputed from current data, and each branch below casts the
            // holder to the class OnCreateViewHolder makes for that type.
            var (positionInSection, section) = GetPositionInSection(position);
            var itemViewType = GetItemViewType(section, positionInSection);

            if (itemViewType == ViewType.AutoBookingEntryItem)
            {
                var viewHolder = (AutoBookingEntryViewHolder)holder;
                var entry = _autoBookingEntries.FirstOrDefault(e => e.Index == section + 1 && !e.Deleted);
                viewHolder.PlayerText.Text = entry?.PlayerName;
            }
            else if (itemViewType == ViewType.BookingEntryItem)
            {
                var viewHolder = (BookingEntryViewHolder)holder;
                var entry = _bookingEntries.FirstOrDefault(e => e.Index == section + 1 && e.Booked);

                if (entry != null)
                {
                    // A ready-made PlayerName wins; otherwise the name is formatted from first and
                    // last name.
                    viewHolder.PlayerText.Text = entry.PlayerName ?? context.GetString(Resource.String.text_player_name, entry.PlayerFirstName, entry.PlayerLastName);
                    // IsNineHole true shows 9, false shows 18, and null hides the holes text
                    // entirely.
                    viewHolder.HolesText.Text = context.GetString(Resource.String.text_format_holes, entry.IsNineHole == true ? 9 : 18);
                    viewHolder.HolesText.Visibility = entry.IsNineHole != null ? ViewStates.Visible : ViewStates.Gone;
                    viewHolder.HandicapText.Text = entry.PlayerHandicapText;
                }

                // A matching section marks only this slot as busy, while a negative value marks
                // every booked slot. A null value means no update is pending: it compares false
                // both ways, so the fee is shown.
                if (_feeUpdatingPosition == section || _feeUpdatingPosition < 0)
                {
                    viewHolder.FeeText.Visibility = ViewStates.Invisible;
                    viewHolder.ProgressBar.Visibility = ViewStates.Visible;
                }
                else
                {
                    // Picks this slot's single fee entry and multiplies Amount by Quantity, e.g.
                    // Amount 25 and Quantity 2 give 50. SingleOrDefault throws if two fee entries
                    // share the index. A null fee or null entry list gives null.
                    var feeAmount = _fee?.Entries?.Where(e => e.Index == section + 1).Select(e => e.Amount * e.Quantity).SingleOrDefault();
                    // A null or zero amount leaves the fee text blank instead of printing a zero.
                    viewHolder.FeeText.Text = Math.Abs(feeAmount ?? default) < float.Epsilon ? null : feeAmount?.ToString(context.GetString(Resource.String.format_booking_fee));
                    viewHolder.FeeText.Visibility = ViewStates.Visible;
                    viewHolder.ProgressBar.Visibility = ViewStates.Invisible;
                }
            }
            else if (itemViewType == ViewType.FooterItem)
            {
                // A footer without a message for its one-based slot number collapses to Gone.
                var hasError = _errorMessages?.ContainsKey(section + 1) == true;
                var viewHolder = (FooterViewHolder)holder;

                viewHolder.FooterText.Visibility = hasError ? ViewStates.Visible : ViewStates.Gone;

                if (hasError)
                {
                    viewHolder.FooterText.Text = _errorMessages[section + 1];
                }
            }
            else if (itemViewType == ViewType.HeaderItem)
            {
                var viewHolder = (HeaderViewHolder)holder;
                // Section 0 is labelled as player 1.
                viewHolder.HeaderText.Text = context.GetString(Resource.String.text_player_list_header, section + 1);
            }
        }

        /// <summary>
        /// Any type not matched above, in practice HeaderItem, falls through to the header layout.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutInflater = LayoutInflater.FromContext(parent.Context);

            if (viewType == ViewType.AutoBookingEntryItem)
            {
                var itemView = layoutInflater.Inflate(Resource.Layout.item_player, parent, false);
                return new AutoBookingEntryViewHolder(itemView);
            }
            else if (viewType == ViewType.BookingEntryItem)
            {
                var itemView = layoutInflater.Inflate(Resource.Layout.item_player_normal, parent, false);
                return new BookingEntryViewHolder(itemView);
            }
            else if (viewType == ViewType.EmptyItem)
            {
                var itemView = layoutInflater.Inflate(Resource.Layout.item_player_empty, parent, false);
                return new EmptyViewHolder(itemView, OnItemClick);
            }
            else if (viewType == ViewType.FooterItem)
            {
                var itemView = layoutInflater.Inflate(Resource.Layout.item_player_footer, parent, false);
                return new FooterViewHolder(itemView);
            }

            var headerItemView = layoutInflater.Inflate(Resource.Layout.item_player_header, parent, false);
            return new HeaderViewHolder(headerItemView);
        }

        /// <summary>
        /// The clicked flat position is turned back into its section, so subscribers receive a
        /// zero-based slot index, not an adapter position.
        /// </summary>
        private void OnItemClick(int position)
        {
            var section = GetSection(position);
            ItemClicked?.Invoke(this, new ItemClickedEventArgs(section));
        }

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>
        /// Has no visible effect while non-null regular entries are set, because those take
        /// precedence in GetItemViewType.
        /// </summary>
        public void SetBookingEntries(IList<AutoBookingEntry> entries)
        {
            _autoBookingEntries = entries;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Replacing entries and fee together ends any pending fee update, so every booked slot
        /// shows its fee again.
        /// </summary>
        public void SetBookingEntries(IList<BookingEntry> entries, BookingFee fee)
        {
            _fee = fee;
            _bookingEntries = entries;
            _feeUpdatingPosition = null;
            NotifyDataSetChanged();
        }

        public void SetErrorMessages(IDictionary<int, string> messages)
        {
            _errorMessages = messages;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The index is a zero-based section. A negative index marks all slots busy and rebinds
        /// everything. Otherwise only that slot's content row is rebound, e.g. index 2 refreshes
        /// row 1 of the third slot.
        /// </summary>
        public void SetFeeUpdating(int index)
        {
            _feeUpdatingPosition = index;

            if (index < 0)
            {
                NotifyDataSetChanged();
            }
            else
            {
                NotifyItemChanged(GetGlobalPosition(index, 1));
            }
        }

        private IList<AutoBookingEntry> _autoBookingEntries;
        private IList<BookingEntry> _bookingEntries;
        private IDictionary<int, string> _errorMessages;
        private BookingFee _fee;
        /// <summary>
        /// Null: no fee update pending; a section number: that slot is updating; negative: all
        /// slots are.
        /// </summary>
        private int? _feeUpdatingPosition;

        /// <summary>
        /// Position carries the zero-based section of the clicked slot.
        /// </summary>
        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        private class AutoBookingEntryViewHolder : RecyclerView.ViewHolder
        {
            public AutoBookingEntryViewHolder(View itemView) : base(itemView)
            {
                // The item_player layout's root must itself be a TextView, since the whole item
                // view is cast to one.
                PlayerText = (TextView)itemView;
            }

            public TextView PlayerText { get; }
        }

        private class BookingEntryViewHolder : RecyclerView.ViewHolder
        {
            public BookingEntryViewHolder(View itemView) : base(itemView)
            {
                FeeText = itemView.FindViewById<TextView>(Resource.Id.feeText);
                HandicapText = itemView.FindViewById<TextView>(Resource.Id.handicapText);
                HolesText = itemView.FindViewById<TextView>(Resource.Id.playHolesText);
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.playerText);
                ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBarFee);
            }

            public TextView FeeText { get; }

            public TextView HandicapText { get; }

            public TextView HolesText { get; }

            public TextView PlayerText { get; }

            public ProgressBar ProgressBar { get; }
        }

        private class EmptyViewHolder : RecyclerView.ViewHolder
        {
            public EmptyViewHolder(View itemView, Action<int> handler)
                : base(itemView)
            {
                // AdapterPosition is read at click time, so the handler gets the holder's current
                // position even after it is rebound to another row.
                itemView.Click += (sender, e) => handler(AdapterPosition);
            }
        }

        private class FooterViewHolder : RecyclerView.ViewHolder
        {
            public FooterViewHolder(View itemView) : base(itemView)
            {
                FooterText = itemView.FindViewById<TextView>(Resource.Id.errorText);
            }

            public TextView FooterText { get; }
        }

        internal static class ViewType
        {
            internal const int AutoBookingEntryItem = 0;

            internal const int BookingEntryItem = 1;

            internal const int EmptyItem = 2;

            internal const int HeaderItem = 3;

            internal const int FooterItem = 4;
        }

        /// <summary>
        /// Values mirror the ViewType constants, so an ItemType casts to the matching view-type
        /// integer.
        /// </summary>
        internal enum ItemType
        {
            BookingEntry = ViewType.BookingEntryItem,

            BookingEntryFooter = ViewType.FooterItem
        }
    }
}
