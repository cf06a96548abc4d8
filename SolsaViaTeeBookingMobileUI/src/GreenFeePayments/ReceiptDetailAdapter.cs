/*
 * Shows a fee payment receipt as a list of two-line rows: a header row, one row per entry, a total
 * row and a reference row. ItemCount and OnBindViewHolder both derive the row layout from the
 * entry count. SetFeePaymentReceipt swaps the receipt and has the list rebind every row.
 */
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Macaron.Utilities;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    // The lines of one receipt: the club and when it was paid, each player's fee, the total and the reference.
    public class ReceiptDetailAdapter : RecyclerView.Adapter
    {
        private FeePaymentReceipt _receipt;

        public ReceiptDetailAdapter(FeePaymentReceipt receipt)
        {
            _receipt = receipt;
        }

        private int EntryCount
        {
            // A null receipt or a null entry list counts as zero entries.
            get { return _receipt?.Entries?.Count ?? 0; }
        }

        public override int ItemCount
        {
            // The three extra rows are the header, the total and the reference. For example, 2
            // entries give 5 rows: 0 header, 1–2 entries, 3 total, 4 reference. A null receipt
            // gives no rows, so OnBindViewHolder is never asked to bind with a null receipt.
            get { return _receipt == null ? 0 : EntryCount + 3; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            // The cast holds because OnCreateViewHolder only ever creates LineViewHolder.
            var viewHolder = (LineViewHolder)holder;
            var currencyFormat = context.GetString(Resource.String.solsavia_currency_format);

            if (position == 0)
            {
                viewHolder.PrimaryText.Text = _receipt.ClubName;
                viewHolder.DetailsText.Text = context.GetString(Resource.String.receipt_paid, _receipt.PaymentDate.ToAppTime().ToJavaDate());
            }
            else if (position <= EntryCount)
            {
                // Entry rows start at position 1, so position 1 shows entry 0.
                var entry = _receipt.Entries[position - 1];
                viewHolder.PrimaryText.Text = context.GetString(Resource.String.solsavia_player_x, entry.Index);
                viewHolder.DetailsText.Text = context.GetString(Resource.String.receipt_fee, entry.ClubFeeDescription, entry.Amount.ToString(currencyFormat));
            }
            else if (position == EntryCount + 1)
            {
                viewHolder.PrimaryText.Text = context.GetString(Resource.String.label_total);
                viewHolder.DetailsText.Text = _receipt.Amount.ToString(currencyFormat);
            }
            else
            {
                viewHolder.PrimaryText.Text = context.GetString(Resource.String.receipt_reference);
                // Without a card number the reference is the payment id alone; with one, the id
                // and card number are formatted together.
                viewHolder.DetailsText.Text = _receipt.CardNumber == null
                    ? _receipt.UnattendedFeePaymentId.ToString()
                    : context.GetString(Resource.String.receipt_reference_card, _receipt.UnattendedFeePaymentId, _receipt.CardNumber);
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.listitem_default_two_line, parent, false);
            return new LineViewHolder(view);
        }

        public void SetFeePaymentReceipt(FeePaymentReceipt receipt)
        {
            _receipt = receipt;
            // Every row is rebound because the row count can change with the new receipt.
            NotifyDataSetChanged();
        }

        private class LineViewHolder : RecyclerView.ViewHolder
        {
            public LineViewHolder(View itemView) : base(itemView)
            {
                PrimaryText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                DetailsText = itemView.FindViewById<TextView>(Resource.Id.details);
            }

            public TextView PrimaryText { get; }

            public TextView DetailsText { get; }
        }
    }
}
