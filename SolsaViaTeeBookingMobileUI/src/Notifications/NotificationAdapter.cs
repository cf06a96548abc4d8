/*
 * Binds a list of Message notifications to a RecyclerView, showing sender, text and a relative
 * creation date, with read and unread rows styled differently. SetNotifications replaces the list
 * and a hasMore flag. When hasMore is set, ItemCount adds one trailing progress row, which
 * GetItemViewType and OnCreateViewHolder turn into a ProgressViewHolder, while every other
 * position gets a NotificationViewHolder. Taps and long presses go from the view holder's
 * handlers, through the adapter position, to the NotificationClicked and NotificationSelected
 * events, each carrying the Message at that position. Theme colors are resolved lazily on first
 * use and cached for later rows.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using SolsaVia.Core.Entities;
using Macaron.Widgets;
using AndroidX.RecyclerView.Widget;
using SolsaVia.TeeBooking.Mobile.Utils;
using Java.Util;
using DateTimeExtensions = Macaron.Utilities.DateTimeExtensions;
using Android.Graphics;
using RecyclerView = AndroidX.RecyclerView.Widget.RecyclerView;

namespace SolsaVia.TeeBooking.Mobile.UI.Notifications
{
    public class NotificationAdapter : SelectableAdapter
    {
        /// <summary>
        /// View type codes returned by GetItemViewType and received by OnCreateViewHolder; the two
        /// values must stay distinct.
        /// </summary>
        private const int NotificationViewType = 0;
        private const int ProgressViewType = 1;
        /// <summary>
        /// Theme colors are resolved from the first context that needs them and reused for every
        /// later bind; null means not yet resolved.
        /// </summary>
        private Color? _colorControlActivated;
        /// <summary>
        /// When true, one extra progress row follows the last notification.
        /// </summary>
        private bool _hasMore;
        private IList<Message> _notifications;
        private Color? _textColorPrimary;
        private Color? _textColorSecondary;

        public event EventHandler<NotificationClickedEventArgs> NotificationClicked;
        public event EventHandler<NotificationClickedEventArgs> NotificationSelected;

        public override int GetItemViewType(int position)
        {
            // Only the final position is the progress row, and only while more notifications are
            // expected. For example, with 10 notifications and _hasMore set, ItemCount is 11 and
            // position 10 is the progress row.
            return position == ItemCount - 1 && _hasMore ? ProgressViewType : NotificationViewType;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Progress rows have nothing to bind, and their position has no entry in
            // _notifications.
            if (GetItemViewType(position) != NotificationViewType)
                return;

            var context = holder.ItemView.Context;
            var notification = _notifications[position];
            var viewHolder = (NotificationViewHolder)holder;
            
            Date localizedDate = DateTimeExtensions.ToJavaDate(notification.CreationDate.ToAppTime());
            // Both sides are cut to the app-time date, so the difference is a whole number of
            // days. A message created at 23:50 yesterday and viewed at 00:10 today gives 1 day,
            // not 20 minutes. A creation date after today gives a negative span and falls into the
            // first branch.
            TimeSpan timeSpan = DateTime.UtcNow.ToAppTime().Date - notification.CreationDate.ToAppTime().Date;

            // Selection state comes from the base adapter's SelectedPositions and is set on every
            // bind because recycled views keep the state of their previous row.
            holder.ItemView.Selected = SelectedPositions.Contains(position);

            viewHolder.MessageTextView.Text = notification.Text;
            viewHolder.SenderTextView.Text = notification.SenderName;
            // A difference of 0 days uses the today format, 1 day the yesterday text, 2 to 6 days
            // the pretty-date format, and 7 or more the full date format. Every format except
            // yesterday receives localizedDate.
            if (timeSpan.TotalDays < 1)
            {
                viewHolder.DateTextView.Text = context.GetString(Resource.String.label_notification_creation_date_today, localizedDate);
            }
            else if (timeSpan.TotalDays < 2)
            {
                viewHolder.DateTextView.Text = context.GetString(Resource.String.label_notification_creation_date_yesterday);
            }
            else if (timeSpan.TotalDays < 7)
            {
                viewHolder.DateTextView.Text = context.GetString(Resource.String.label_notification_creation_date_pretty_date, localizedDate);
            }
            else
            {
                viewHolder.DateTextView.Text = context.GetString(Resource.String.label_notification_creation_date, localizedDate);
            }

            // Both branches set the sender appearance, the date color and weight, and the message
            // color, so a recycled view never keeps the styling of a row with the other read
            // state.
            if (notification.Read)
            {
                if (!_textColorSecondary.HasValue)
                    _textColorSecondary = StyleUtil.GetStyleAttributeColor(context, Android.Resource.Attribute.TextColorSecondary);
                
                // The SetTextAppearance overload taking a context is the one available below API
                // 23 (M); newer versions use the single-argument overload.
                if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                    viewHolder.SenderTextView.SetTextAppearance(context, Resource.Style.TextAppearance_AppCompat_Medium);
                else
                    viewHolder.SenderTextView.SetTextAppearance(Resource.Style.TextAppearance_AppCompat_Medium);

                viewHolder.DateTextView.SetTextColor(_textColorSecondary.Value);
                viewHolder.DateTextView.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
                viewHolder.MessageTextView.SetTextColor(_textColorSecondary.Value);
            }
            else
            {
                if (!_colorControlActivated.HasValue)
                    _colorControlActivated = StyleUtil.GetStyleAttributeColor(context, Resource.Attribute.colorControlActivated);

                if (!_textColorPrimary.HasValue)
                    _textColorPrimary = StyleUtil.GetStyleAttributeColor(context, Android.Resource.Attribute.TextColorPrimary);

                if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                    viewHolder.SenderTextView.SetTextAppearance(context, Resource.Style.TextAppearance_AppCompat_Medium_Bold);
                else
                    viewHolder.SenderTextView.SetTextAppearance(Resource.Style.TextAppearance_AppCompat_Medium_Bold);
                viewHolder.DateTextView.SetTextColor(_colorControlActivated.Value);
                viewHolder.DateTextView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                viewHolder.MessageTextView.SetTextColor(_textColorPrimary.Value);
            }
        }

        /// <summary>
        /// Progress rows and notification rows are inflated from separate layouts, and only
        /// notification rows get the click and long-click callbacks.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            LayoutInflater inflater = LayoutInflater.FromContext(parent.Context);

            return viewType == NotificationViewType
                ? (RecyclerView.ViewHolder)new NotificationViewHolder(inflater.Inflate(Resource.Layout.adapter_message, parent, false), OnNotificationClicked, OnItemSelected)
                : new ProgressViewHolder(inflater.Inflate(Resource.Layout.adapter_progress, parent, false));
        }

        public override int ItemCount
        {
            get
            {
                // A null list counts as zero items, and the progress row, when present, is added
                // on top of that.
                int count = _notifications?.Count ?? 0;
                return !_hasMore ? count : count + 1;
            }
        }

        /// <summary>
        /// Keeps the caller's list reference and redraws every row; a later change to that list
        /// shows only after another notify call.
        /// </summary>
        public void SetNotifications(IList<Message> notifications, bool hasMore)
        {
            _hasMore = hasMore;
            _notifications = notifications;
            NotifyDataSetChanged();
        }

        private void OnNotificationClicked(int position)
        {
            NotificationClicked?.Invoke(this, new NotificationClickedEventArgs(_notifications[position]));
        }

        /// <summary>
        /// Long presses reach here through the view holder. The base handling runs first, then
        /// NotificationSelected is raised with the pressed message.
        /// </summary>
        protected override void OnItemSelected(int position)
        {
            base.OnItemSelected(position);
            NotificationSelected?.Invoke(this, new NotificationClickedEventArgs(_notifications[position]));
        }

        public class NotificationClickedEventArgs : EventArgs
        {
            public NotificationClickedEventArgs(Message notification)
            {
                Notification = notification;
            }

            public Message Notification { get; }
        }

        private class ProgressViewHolder : RecyclerView.ViewHolder
        {
            public ProgressViewHolder(View itemView) : base(itemView)
            {
            }
        }

        private class NotificationViewHolder : RecyclerView.ViewHolder
        {
            public NotificationViewHolder(View itemView, Action<int> clickHandler, Action<int> longClickHandler) : base(itemView)
            {
                itemView.Click += (sender, e) =>
                {
                    // AdapterPosition is NoPosition while the row is being removed or not yet laid
                    // out, and such taps are dropped rather than indexing the list with it.
                    if (AdapterPosition != RecyclerView.NoPosition) clickHandler(AdapterPosition);
                };
                itemView.LongClick += (sender, e) =>
                {
                    if (AdapterPosition != RecyclerView.NoPosition) longClickHandler(AdapterPosition);
                };

                DateTextView = itemView.FindViewById<TextView>(Resource.Id.messageDate);
                MessageTextView = itemView.FindViewById<TextView>(Resource.Id.messageBody);
                SenderTextView = itemView.FindViewById<TextView>(Resource.Id.messageSender);
            }

            public TextView DateTextView { get; }
            public TextView MessageTextView { get; }
            public TextView SenderTextView { get; }
        }
    }
}
