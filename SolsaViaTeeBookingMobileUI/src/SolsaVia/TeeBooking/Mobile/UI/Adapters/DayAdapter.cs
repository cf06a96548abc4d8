/*
 * Single-row day switcher. Date moves by one day per button press and DayChanged fires after each
 * change. Bounds are compared by calendar day in app time, and a button at a bound is disabled
 * rather than the press being checked.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Macaron.Utilities;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Adapters
{
    // One row that shows a day and steps to the day before or after it, within the first and last day if they are given.
    public class DayAdapter : RecyclerView.Adapter
    {
        private readonly DateTime? _firstDate;
        private readonly DateTime? _lastDate;

        public DayAdapter(DateTime date, DateTime? firstDate = null, DateTime? lastDate = null)
        {
            Date = date;
            _firstDate = firstDate;
            _lastDate = lastDate;
        }

        public event EventHandler<DayChangedEventArgs> DayChanged;

        public DateTime Date { get; private set; }

        public override int ItemCount => 1;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = (DayViewHolder)holder;
            // Only the calendar day in app time is compared. For example, a Date on the same day
            // as firstDate disables Previous whatever the times are.
            var day = Date.ToAppTime().Date;

            viewHolder.DayText.Text = holder.ItemView.Context.GetString(Resource.String.format_day, Date.ToAppTime().ToJavaDate());
            // A null bound leaves that direction open.
            viewHolder.PreviousDayButton.Enabled = _firstDate == null || day > _firstDate.Value.ToAppTime().Date;
            viewHolder.NextDayButton.Enabled = _lastDate == null || day < _lastDate.Value.ToAppTime().Date;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.item_day_switcher, parent, false);

            // The holder's buttons call back with -1 for previous and +1 for next.
            return new DayViewHolder(view, OnDayButtonClicked);
        }

        private void OnDayButtonClicked(int days)
        {
            // Date moves in its stored form, not app time. Row 0 then rebinds so the buttons
            // re-evaluate the bounds, and listeners get the new date last.
            Date = Date.AddDays(days);
            NotifyItemChanged(0);
            DayChanged?.Invoke(this, new DayChangedEventArgs(Date));
        }

        public class DayChangedEventArgs : EventArgs
        {
            public DayChangedEventArgs(DateTime date)
            {
                Date = date;
            }

            public DateTime Date { get; }
        }

        private class DayViewHolder : RecyclerView.ViewHolder
        {
            public DayViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
            {
                DayText = itemView.FindViewById<TextView>(Resource.Id.dayText);

                PreviousDayButton = itemView.FindViewById<Button>(Resource.Id.previousDayButton);
                PreviousDayButton.Click += (sender, e) => clickHandler(-1);

                NextDayButton = itemView.FindViewById<Button>(Resource.Id.nextDayButton);
                NextDayButton.Click += (sender, e) => clickHandler(1);
            }

            public TextView DayText { get; }

            public Button NextDayButton { get; }

            public Button PreviousDayButton { get; }
        }
    }
}
