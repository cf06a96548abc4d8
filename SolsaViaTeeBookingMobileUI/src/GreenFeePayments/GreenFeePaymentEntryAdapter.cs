/*
 * Shows one section per player slot, up to the count given at construction, and each section has a
 * header row, a middle row and a footer row. The middle row becomes a fee entry row when a booked
 * entry exists for that slot; otherwise it is an empty placeholder whose tap raises ItemClicked.
 * Callers push data through SetBookingEntries, SetErrorMessages and SetFeeUpdating, and each one
 * stores its input and refreshes rows that OnBindViewHolder then renders from this shared state.
 * Entries and error messages use 1-based player indexes while sections are 0-based, so every
 * lookup adds one to the section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    public class GreenFeePaymentEntryAdapter : SectionedAdapter
    {
        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>
        /// Fixed at construction, so slots for players not yet booked still render as placeholder
        /// rows.
        /// </summary>
        public override int SectionCount { get; }

        private IList<GreenFeePaymentEntry> _bookingEntries;
        private IDictionary<int, string> _errorMessages;
        private CalculateGreenFeePayment _fee;
        /// <summary>
        /// Null means no fee is being recalculated, a negative value marks every entry row as
        /// updating, and zero or more is the one section whose row shows a spinner.
        /// </summary>
        private int? _feeUpdatingPosition;

        public GreenFeePaymentEntryAdapter(int maxPlayerCount)
        {
            SectionCount = maxPlayerCount;
        }

        public override int GetItemCountInSection(int section)
        {
            // Header, entry or placeholder, and footer, which GetItemViewType maps from positions
            // 0, 1 and 2.
            return 3;
        }

        public override int GetItemViewType(int section, int positionInSection)
        {
            switch (positionInSection)
            {
                case 0:
                    return ViewType.HeaderItem;
                case 2:
                    return ViewType.FooterItem;
                default:
                    // Section 0 matches an entry with Index 1; before any entries are set, the
                    // comparison with true yields false and the placeholder is used.
                    return _bookingEntries?.Any(e => e.Index == section + 1 && e.Booked) == true
                        ? ViewType.GreenFeePaymentEntryItem
                        : ViewType.EmptyItem;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            var (positionInSection, section) = GetPositionInSection(position);
            var viewType = GetItemViewType(section, positionInSection);

            switch (viewType)
            {
                case ViewType.GreenFeePaymentEntryItem:
                    var viewHolder = (GreenFeePaymentEntryViewHolder)holder;
                    var entry = _bookingEntries?.FirstOrDefault(e => e.Index == section + 1 && e.Booked);

                    if (entry != null)
                    {
                        viewHolder.PlayerText.Text = entry.ClubFeeDescription;
                        viewHolder.HolesText.Text = context.GetString(Resource.String.solsavia_player_holes, entry.IsNineHole == true ? 9 : 18);
                        // IsNineHole true gives 9, false gives 18, and null hides the holes text
                        // altogether.
                        viewHolder.HolesText.Visibility = entry.IsNineHole != null ? ViewStates.Visible : ViewStates.Gone;
                    }

                    // With a null flag both comparisons are false, so the amount is shown; a
                    // negative flag from SetFeeUpdating puts every booked row into its spinner
                    // state.
                    if (_feeUpdatingPosition == section || _feeUpdatingPosition < 0)
                    {
                        viewHolder.FeeText.Visibility = ViewStates.Invisible;
                        viewHolder.ProgressBar.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        // The total is unit amount times quantity for this player's fee entry; a
                        // missing fee or entry yields 0, and more than one entry with the same
                        // index makes SingleOrDefault throw.
                        var amount = _fee?.Entries?.Where(e => e.Index == section + 1).Select(e => e.Amount * e.Quantity).SingleOrDefault() ?? 0;
                        // A zero total leaves the fee text empty rather than printing a zero
                        // amount.
                        viewHolder.FeeText.Text = Math.Abs(amount) < float.Epsilon ? null : amount.ToString(context.GetString(Resource.String.solsavia_currency_format));
                        viewHolder.FeeText.Visibility = ViewStates.Visible;
                        viewHolder.ProgressBar.Visibility = ViewStates.Invisible;
                    }

                    break;
                case ViewType.FooterItem:
                    // Messages are keyed by 1-based player index, so section 2 shows the message
                    // stored under key 3.
                    var showError = _errorMessages?.ContainsKey(section + 1) == true;
                    var footerHolder = (FooterViewHolder)holder;
                    footerHolder.FooterText.Visibility = showError ? ViewStates.Visible : ViewStates.Gone;
                    if (showError) footerHolder.FooterText.Text = _errorMessages[section + 1];
                    break;
                case ViewType.HeaderItem:
                    var headerHolder = (HeaderViewHolder)holder;
                    headerHolder.HeaderText.Text = context.GetString(Resource.String.solsavia_player_x, section + 1);
                    break;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutInflater = LayoutInflater.FromContext(parent.Context);

            switch (viewType)
            {
                case ViewType.GreenFeePaymentEntryItem:
                    return new GreenFeePaymentEntryViewHolder(layoutInflater.Inflate(Resource.Layout.solsavia_green_fee_entry_item, parent, false));
                case ViewType.EmptyItem:
                    // Only placeholder rows get a click handler; booked entry rows raise no
                    // ItemClicked.
                    return new EmptyViewHolder(layoutInflater.Inflate(Resource.Layout.solsavia_empty_item, parent, false), OnItemClick);
                case ViewType.FooterItem:
                    return new FooterViewHolder(layoutInflater.Inflate(Resource.Layout.solsavia_green_fee_entry_item_footer, parent, false));
                // Covers HeaderItem and any other view type value.
                default:
                    return new HeaderViewHolder(layoutInflater.Inflate(Resource.Layout.solsavia_green_fee_entry_item_header, parent, false));
            }
        }

        private void OnItemClick(int position)
        {
            var section = GetSection(position);
            // The value passed as Position is the 0-based section number, not the adapter
            // position.
            ItemClicked?.Invoke(this, new ItemClickedEventArgs(section));
        }

        public void SetBookingEntries(IList<GreenFeePaymentEntry> entries)
        {
            _bookingEntries = entries;
            NotifyDataSetChanged();
        }

        public void SetBookingEntries(IList<GreenFeePaymentEntry> entries, CalculateGreenFeePayment fee)
        {
            _fee = fee;
            _bookingEntries = entries;
            // A new fee result ends any pending update state, so every row returns to showing its
            // amount.
            _feeUpdatingPosition = null;
            NotifyDataSetChanged();
        }

        public void SetErrorMessages(IDictionary<int, string> messages)
        {
            _errorMessages = messages;
            NotifyDataSetChanged();
        }

        public void SetFeeUpdating(int index)
        {
            _feeUpdatingPosition = index;

            // A negative index affects every entry row, so the whole list is refreshed; otherwise
            // only the middle row of that section is rebound.
            if (index < 0)
            {
                NotifyDataSetChanged();
            }
            else
            {
                NotifyItemChanged(GetGlobalPosition(index, 1));
            }
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        private class GreenFeePaymentEntryViewHolder : RecyclerView.ViewHolder
        {
            public GreenFeePaymentEntryViewHolder(View itemView) : base(itemView)
            {
                FeeText = itemView.FindViewById<TextView>(Resource.Id.feeText);
                HandicapText = itemView.FindViewById<TextView>(Resource.Id.handicapText);
                HolesText = itemView.FindViewById<TextView>(Resource.Id.holesText);
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.playerText);
                ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBar);
            }

            public TextView FeeText { get; }
            public TextView HandicapText { get; }
            public TextView HolesText { get; }
            public TextView PlayerText { get; }
            public ProgressBar ProgressBar { get; }
        }

        private class EmptyViewHolder : RecyclerView.ViewHolder
        {
            public EmptyViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                // AdapterPosition is read when the click happens, so the handler gets the row's
                // current position even after rows have shifted.
                itemView.Click += (sender, e) => handler(AdapterPosition);
            }
        }

        private class FooterViewHolder : RecyclerView.ViewHolder
        {
            public FooterViewHolder(View itemView) : base(itemView)
            {
                FooterText = itemView.FindViewById<TextView>(Resource.Id.footerText);
            }

            public TextView FooterText { get; }
        }

        /// <summary>
        /// Integer codes returned by GetItemViewType and matched in OnCreateViewHolder, so the
        /// values must stay distinct.
        /// </summary>
        internal static class ViewType
        {
            internal const int GreenFeePaymentEntryItem = 0;
            internal const int EmptyItem = 1;
            internal const int HeaderItem = 2;
            internal const int FooterItem = 3;
        }
    }
}
