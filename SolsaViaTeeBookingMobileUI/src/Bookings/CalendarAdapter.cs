/*
 * Lays out a four-week booking calendar for a RecyclerView. The first row holds weekday headers.
 * Next come the days from today to the end of this month, then days of the next month starting on
 * a new row, with empty cells so each date sits under its weekday column. SetDates stores booking
 * availability and computes the counts and offsets that ItemCount, GetItemViewType and
 * CalculateDate all share, so days appear only after it runs. Binding tints each day by its
 * BookingDateInfo status and enables only bookable days; a click looks up that date's entry and
 * raises ItemClicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;
using Macaron.Utilities;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class CalendarAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// The current and next month day counts always add up to this total of 28 cells.
        /// </summary>
        private const int MaxDays = 7 * 4;
        private const int DaysInWeek = 7;

        /// <summary>
        /// Read once when the adapter is created; every layout computation counts from this date.
        /// </summary>
        private readonly DateTime _currentMonthDate = DateTime.UtcNow.ToAppTime();

        private int _currentMonthDays = 0;
        private int _currentMonthOffset = 0;
        private IList<BookingDateInfo> _dates;
        private int _firstDayOfWeek = 0;
        private DateTime _nextMonthDate;
        private int _nextMonthDays = 0;
        private int _nextMonthOffset = 0;

        /// <summary>
        /// Walks the position through each section in turn. Example: today is Wednesday the 28th of
        /// a 30-day month and weeks start on Sunday, so the offset is 3, there are 3 days this
        /// month and the next-month offset is 7. Positions 0-6 are headers and 7-9 are empty.
        /// Position 10 is the 28th with its month, 11-12 are days, and 13-19 are empty. Position 20
        /// is the 1st, a Saturday, in the last column.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            if (position < DaysInWeek)
            {
                return ViewType.DayOfWeek;
            }

            position -= DaysInWeek + _currentMonthOffset;

            // Empty slot
            if (position < 0)
            {
                return ViewType.Empty;
            }

            if (position == 0)
            {
                return ViewType.DayAndMonth;
            }

            position -= _currentMonthDays;

            // Empty slot
            if (position >= 0 && position < _nextMonthOffset)
            {
                return ViewType.Empty;
            }

            if (position == _nextMonthOffset)
            {
                return ViewType.DayAndMonth;
            }

            return ViewType.Day;
        }

        /// <summary>
        /// Gives a sensible result only for Day and DayAndMonth positions. In the example above,
        /// position 20 becomes 10; since 10 is not below 3 it drops by 3+7 to 0, giving the first
        /// day of the next month.
        /// </summary>
        private DateTime CalculateDate(int position)
        {
            position -= DaysInWeek + _currentMonthOffset;

            DateTime startDate;

            if (position < _currentMonthDays)
            {
                startDate = _currentMonthDate;
            }
            else
            {
                position -= _currentMonthDays + _nextMonthOffset;
                startDate = _nextMonthDate;
            }

            return startDate.Date.AddDays(position);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;

            switch (GetItemViewType(position))
            {
                case ViewType.Day:
                case ViewType.DayAndMonth:
                    var date = CalculateDate(position);
                    
                    var dayViewHolder = (DayViewHolder) holder;

                    dayViewHolder.DayText.Text = date.Day.ToString();

                    // The DayAndMonth holder derives from DayViewHolder, so the same holder gets
                    // the day number above and the month label here.
                    if (GetItemViewType(position) == ViewType.DayAndMonth)
                    {
                        var dayAndMonthViewHolder = (DayAndMonthViewHolder) dayViewHolder;
                        dayAndMonthViewHolder.MonthText.Text = context.GetString(Resource.String.TextMonthNameAndDay, date.ToJavaDate());
                    }
                    
                    // Dates are converted back to UTC so they can match BookingDateInfo.Date by
                    // exact equality. A day with no entry, or any other status, stays transparent
                    // and disabled.
                    date = date.ToUniversalTimeFromAppTime();
                    var bookingDateInfo = _dates?.FirstOrDefault(d => d.Date == date);

                    var color = Color.Transparent;

                    if (bookingDateInfo != null && bookingDateInfo.Status == BookingDateStatus.Available)
                    {
                        color = new Color(ContextCompat.GetColor(context, Resource.Color.colorPrimary));
                        dayViewHolder.ContentLayout.Enabled = true;
                    }
                    else if (bookingDateInfo != null && bookingDateInfo.Status == BookingDateStatus.AutoBookingAvailable)
                    {
                        color = new Color(ContextCompat.GetColor(context, Resource.Color.Tabbed_Layout_LockoutCourseColour));
                        dayViewHolder.ContentLayout.Enabled = true;
                    }
                    else
                    {
                        dayViewHolder.ContentLayout.Enabled = false;
                    }

                    // https://stackoverflow.com/a/34588577
                    if ((int) Build.VERSION.SdkInt >= 22)
                    {
                        DrawableCompat.SetTint(dayViewHolder.StatusView.Background, color);
                    }
                    else
                    {
                        var wrappedDrawable = DrawableCompat.Wrap(dayViewHolder.StatusView.Background);
                        DrawableCompat.SetTint(wrappedDrawable, color);
                        dayViewHolder.StatusView.Background = wrappedDrawable;
                    }

                    break;

                case ViewType.DayOfWeek:
                    var dayOfWeekViewHolder = (DayOfWeekViewHolder) holder;

                    // Rotates the header by the locale's first weekday. For example, with Monday
                    // (1) first, position 6 gives 7, which wraps to 0, Sunday.
                    var weekOffset = position + _firstDayOfWeek;

                    if (weekOffset > DaysInWeek - 1)
                    {
                        weekOffset -= DaysInWeek;
                    }

                    // Only the first character of the shortest day name is shown.
                    dayOfWeekViewHolder.DayOfWeekText.Text = DateTimeFormatInfo.CurrentInfo?.GetShortestDayName((DayOfWeek) weekOffset)[..1];
                    break;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);
            
            if (viewType == ViewType.Day)
                return new DayViewHolder(inflater.Inflate(Resource.Layout.calendar_item_day, parent, false), OnItemClicked);
            
            if (viewType == ViewType.DayAndMonth)
                return new DayAndMonthViewHolder(inflater.Inflate(Resource.Layout.calendar_item_day_and_month, parent, false), OnItemClicked);
            
            if (viewType == ViewType.DayOfWeek)
                return new DayOfWeekViewHolder(inflater.Inflate(Resource.Layout.calendar_item_day_of_week, parent, false));

            // Empty slots use a bare View with no content.
            return new EmptyViewHolder(new View(parent.Context));
        }

        private void OnItemClicked(int position)
        {
            var date = CalculateDate(position).ToUniversalTimeFromAppTime();

            // Single throws unless exactly one entry has this date; when no dates were set, the
            // event carries a null item.
            var bookingDateInfo = _dates?.Single(d => d.Date == date);
            ItemClicked?.Invoke(this, new ItemClickedEventArgs(bookingDateInfo));
        }

        public void SetDates(IList<BookingDateInfo> dates)
        {
            _dates = dates;
            _firstDayOfWeek = (int)(DateTimeFormatInfo.CurrentInfo?.FirstDayOfWeek ?? DayOfWeek.Sunday);

            // This month from today, then the next month from a new row: four weeks of days in all.
            _currentMonthOffset = ((int)_currentMonthDate.DayOfWeek - _firstDayOfWeek + DaysInWeek) % DaysInWeek;
            _currentMonthDays = Math.Min(DateTime.DaysInMonth(_currentMonthDate.Year, _currentMonthDate.Month) - _currentMonthDate.Day + 1, MaxDays);

            _nextMonthDate = _currentMonthDate.Date.AddDays(_currentMonthDays);
            _nextMonthDays = MaxDays - _currentMonthDays;
            _nextMonthOffset = 0;

            // When this month's cells end part-way through a row, a full row of seven slots is
            // added. This starts the next month on a new row while keeping every date in its
            // weekday column.
            if (_nextMonthDays > 0 && (_currentMonthOffset + _currentMonthDays) % DaysInWeek != 0)
            {
                _nextMonthOffset = DaysInWeek;
            }

            NotifyDataSetChanged();
        }

        /// <summary>
        /// In the worked example this is 7 + 3 + 3 + 25 + 7 = 45 cells.
        /// </summary>
        public override int ItemCount => DaysInWeek + _currentMonthDays + _currentMonthOffset + _nextMonthDays + _nextMonthOffset;

        public virtual event EventHandler<ItemClickedEventArgs> ItemClicked;

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(BookingDateInfo item)
            {
                Item = item;
            }

            public BookingDateInfo Item { get; }
        }

        private class DayViewHolder : RecyclerView.ViewHolder
        {
            public DayViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
            {
                ContentLayout = itemView.FindViewById<ViewGroup>(Resource.Id.calendar_day_content);
                // AdapterPosition is read when the click happens, so a recycled holder reports its
                // current position.
                ContentLayout.Click += (sender, e) => clickHandler(AdapterPosition);

                DayText = itemView.FindViewById<TextView>(Resource.Id.calendar_day_text);
                StatusView = itemView.FindViewById(Resource.Id.calendar_day_status);
            }

            public ViewGroup ContentLayout { get; }

            public TextView DayText { get; }

            public View StatusView { get; }
        }

        private class DayAndMonthViewHolder : DayViewHolder
        {
            public DayAndMonthViewHolder(View itemView, Action<int> clickHandler) : base(itemView, clickHandler)
            {
                MonthText = itemView.FindViewById<TextView>(Resource.Id.calendar_day_month);
            }

            public TextView MonthText { get; }
        }

        private class DayOfWeekViewHolder : RecyclerView.ViewHolder
        {
            public DayOfWeekViewHolder(View itemView) : base(itemView)
            {
                DayOfWeekText = (TextView) itemView;
            }

            public TextView DayOfWeekText { get; }
        }

        private class EmptyViewHolder : RecyclerView.ViewHolder
        {
            public EmptyViewHolder(View itemView) : base(itemView)
            {
            }
        }

        /// <summary>
        /// These values serve as RecyclerView view types both when binding and when creating
        /// holders.
        /// </summary>
        private static class ViewType
        {
            public const int Day = 0;
            public const int DayAndMonth = 1;
            public const int DayOfWeek = 2;
            public const int Empty = 3;
        }
    }
}
