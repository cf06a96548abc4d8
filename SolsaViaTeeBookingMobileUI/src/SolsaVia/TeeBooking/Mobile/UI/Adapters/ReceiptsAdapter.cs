/*
 * Shows fee payment receipts set through SetFeePaymentReceipts, with one progress row while the
 * list is null. The item count and the view type both depend on that null, so one
 * NotifyDataSetChanged swaps the loader for the receipts. A tap raises ItemClicked with the
 * receipt.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Macaron.Utilities;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Adapters
{
    // The user's green fee receipts, newest first; a loading row while they are null.
    public class ReceiptsAdapter : RecyclerView.Adapter
    {
        private const int ReceiptViewType = 0;
        private const int ProgressViewType = 1;

        /// <summary>
        /// Reference date for the "today" wording.
        /// </summary>
        private readonly DateTime _date;
        private string _location;
        private IList<FeePaymentReceipt> _receipts;

        public ReceiptsAdapter(DateTime date)
        {
            _date = date;
        }

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        public override int ItemCount
        {
            // A null list gives 1 row (the loader), and an empty list gives 0 rows.
            get { return _receipts?.Count ?? 1; }
        }

        public override int GetItemViewType(int position)
        {
            return _receipts == null ? ProgressViewType : ReceiptViewType;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The progress row has nothing to bind.
            if (_receipts == null)
                return;

            var context = holder.ItemView.Context;
            var receipt = _receipts[position];
            var viewHolder = (ReceiptViewHolder)holder;
            var paid = receipt.PaymentDate.ToAppTime();
            // A payment counts as today when its app-time calendar day equals the reference
            // date's.
            var day = paid.Date == _date.ToAppTime().Date
                ? context.GetString(Resource.String.receipts_item_today, paid.ToJavaDate())
                : context.GetString(Resource.String.greenfee_date, paid.ToJavaDate());
            // Receipts without entries count as 0 players. The count picks the plural form and is
            // also a format argument.
            var players = receipt.Entries?.Count ?? 0;

            viewHolder.ClubText.Text = receipt.ClubName;
            // The amount is formatted with the currency format string from resources.
            viewHolder.DetailsText.Text = context.Resources.GetQuantityString(Resource.Plurals.receipts_item_details, players,
                day, players, receipt.Amount.ToString(context.GetString(Resource.String.solsavia_currency_format)));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);
            if (viewType == ProgressViewType)
                return new ProgressViewHolder(inflater.Inflate(Resource.Layout.adapter_progress, parent, false));

            return new ReceiptViewHolder(inflater.Inflate(Resource.Layout.listitem_default_two_line, parent, false), OnItemClicked);
        }

        /// <summary>
        /// Passing null brings back the progress row; either way the whole list is redrawn.
        /// </summary>
        public void SetFeePaymentReceipts(IList<FeePaymentReceipt> receipts)
        {
            _receipts = receipts;
            NotifyDataSetChanged();
        }

        public void SetLocation(string location)
        {
            _location = location;
        }

        private void OnItemClicked(int position)
        {
            // This ignores position -1 from a holder no longer in the adapter, and clicks while
            // the list is null.
            if (_receipts != null && position >= 0)
                ItemClicked?.Invoke(this, new ItemClickedEventArgs(_receipts[position]));
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(FeePaymentReceipt item)
            {
                Item = item;
            }

            public FeePaymentReceipt Item { get; }
        }

        private class ProgressViewHolder : RecyclerView.ViewHolder
        {
            public ProgressViewHolder(View itemView) : base(itemView)
            {
            }
        }

        private class ReceiptViewHolder : RecyclerView.ViewHolder
        {
            public ReceiptViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
            {
                // AdapterPosition is read at click time, so a reused or moved holder reports its
                // current row.
                itemView.Click += (sender, e) => clickHandler(AdapterPosition);

                ClubText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                DetailsText = itemView.FindViewById<TextView>(Resource.Id.details);
            }

            public TextView ClubText { get; }

            public TextView DetailsText { get; }
        }
    }
}
