/*
 * Shows suggested dates in app time, each with a line that tells an auto booking from a normal
 * one. SetSuggestedDates replaces the list and redraws it all, and until then there are no rows. A
 * tap raises ItemClicked with the tapped entry.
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
    // The dates that the server suggests for a booking or an auto booking.
    public class SuggestedBookingDateAdapter : RecyclerView.Adapter
    {
        private IList<SuggestedBookingDateInfo> _suggestedDates;

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>
        /// Before any list is set, or after null is set, the adapter has no rows.
        /// </summary>
        public override int ItemCount => _suggestedDates?.Count ?? 0;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            var viewHolder = (SuggestedDateViewHolder)holder;
            var suggestedDate = _suggestedDates[position];

            // The date is converted to app time before formatting.
            viewHolder.DateText.Text = context.GetString(Resource.String.format_day, suggestedDate.Date.ToAppTime().ToJavaDate());
            viewHolder.TypeText.Text = context.GetString(suggestedDate.IsAutoBooking ? Resource.String.suggested_auto_booking : Resource.String.suggested_booking);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.listitem_default_two_line, parent, false);

            // The callback reads _suggestedDates at click time, so it sees a list replaced after
            // the holder was made. Position -1, from a holder no longer in the adapter, is
            // ignored.
            return new SuggestedDateViewHolder(view, position =>
            {
                if (position >= 0)
                {
                    ItemClicked?.Invoke(this, new ItemClickedEventArgs(_suggestedDates[position]));
                }
            });
        }

        public void SetSuggestedDates(IList<SuggestedBookingDateInfo> suggestedDates)
        {
            _suggestedDates = suggestedDates;
            NotifyDataSetChanged();
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(SuggestedBookingDateInfo item)
            {
                Item = item;
            }

            public SuggestedBookingDateInfo Item { get; }
        }

        private class SuggestedDateViewHolder : RecyclerView.ViewHolder
        {
            public SuggestedDateViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
            {
                // AdapterPosition is read at click time because holders are reused for other rows.
                itemView.Click += (sender, e) => clickHandler(AdapterPosition);

                DateText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                TypeText = itemView.FindViewById<TextView>(Resource.Id.details);
            }

            public TextView DateText { get; }

            public TextView TypeText { get; }
        }
    }
}
