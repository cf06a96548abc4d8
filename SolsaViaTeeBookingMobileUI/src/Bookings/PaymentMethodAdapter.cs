/*
 * Shows payment cards in a RecyclerView, one row per card, with the cardholder name, a card-type
 * label that embeds a masked number, and a check icon. Each row's holder reports clicks by adapter
 * position, and the adapter maps that position back to the card in its list and raises ItemClicked
 * with it.
 */
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using Java.Lang;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class PaymentMethodAdapter : RecyclerView.Adapter
    {
        const string Ellipses = "•\u2006•\u2006•\u2006•\u2006";

        readonly IList<PaymentCard> _paymentMethods;
        /// <summary>
        /// Matches each run of one or more dots, so "....1234" becomes the Ellipses mask followed
        /// by "1234", and a number with two separate dot runs gets two masks.
        /// </summary>
        readonly Regex _regex = new Regex(@"\.+");

        public new event EventHandler<ItemClickedEventArgs> ItemClicked;

        public PaymentMethodAdapter(IList<PaymentCard> paymentMethods)
        {
            _paymentMethods = paymentMethods;
        }

        /// <summary>
        /// Each position is its own view type, so RecyclerView only hands back a pooled holder for
        /// that same position; OnCreateViewHolder does not look at the value.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            return position;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            var itemHolder = (ItemViewHolder) holder;
            var textResId = 0;
            var paymentMethod = _paymentMethods[position];

            switch (paymentMethod.Type)
            {
                case PaymentCardType.MasterCard:

                    textResId = Resource.String.payment_mastercard;
                    break;
                case PaymentCardType.Visa:

                    textResId = Resource.String.payment_visa;
                    break;
                case PaymentCardType.AmericanExpress:

                    textResId = Resource.String.payment_amex;
                    break;
            }

            itemHolder.HolderText.Text = paymentMethod.Holder;
            // The masked number is passed as the format argument of the card-type string chosen
            // above.
            itemHolder.PaymentMethodText.Text = context.GetString(textResId, _regex.Replace(paymentMethod.Number, Ellipses));
            itemHolder.PaymentMethodImage.SetImageDrawable(AndroidX.Core.Content.ContextCompat.GetDrawable(context, Resource.Drawable.ic_check));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
        {
            return new ItemViewHolder(
                Android.Views.LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.item_payment_methods, parent, false),
                OnItemClick);
        }

        /// <summary>
        /// A null list counts as empty instead of throwing.
        /// </summary>
        public override int ItemCount => _paymentMethods?.Count ?? 0;

        void OnItemClick(int position)
        {
            // AdapterPosition is RecyclerView.NO_POSITION (-1) when the holder has no current
            // position, for example while it is being removed, so such clicks are dropped.
            if (position >= 0)
            {
                ItemClicked?.Invoke(this, new ItemClickedEventArgs(_paymentMethods[position]));
            }
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(PaymentCard item)
            {
                Item = item;
            }

            public PaymentCard Item { get; }
        }

        class ItemViewHolder : RecyclerView.ViewHolder
        {
            public ItemViewHolder(Android.Views.View itemView, Action<int> handler) : base(itemView)
            {
                // AdapterPosition is read when the click happens, not when the holder is built, so
                // a reused holder reports the row it currently shows.
                itemView.Click += (sender, e) => handler(AdapterPosition);

                HolderText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.text);
                PaymentMethodImage = itemView.FindViewById<Android.Widget.ImageView>(Resource.Id.image);
                PaymentMethodText = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.payment_method);
            }

            public Android.Widget.TextView HolderText { get; }
            public Android.Widget.ImageView PaymentMethodImage { get; }
            public Android.Widget.TextView PaymentMethodText { get; }
        }
    }
}
