/*
 * Lays out one day's booking list in a RecyclerView. Row 0 is drawn by a wrapped DayAdapter, row 1
 * is the filter row, and each later row is either the single loading row or one tee time. Tee
 * times arrive only through SetTimeslots, which rebinds every row. User actions leave as events:
 * DayChanged after row 0 is redrawn, FilterChanged when a radio group checks an id other than the
 * stored one, and ItemClicked with the tapped tee time. The filter list is kept by reference and
 * only read here, so its owner decides when a reported choice becomes the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Adapters
{
    // The tee times of one day: the day switcher, the filters (members: all or friends; guests: players, price and
    // holes, in that order of the filter list), then the tee times, or a loading row while they are null.
    public class TimeslotAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Header rows sit at fixed positions, and these positions are also their view types, so
        /// GetItemViewType can return a header's position as it is.
        /// </summary>
        private const int DayPosition = 0;
        private const int FilterPosition = 1;
        /// <summary>
        /// Subtracted from an adapter position to index _timeslots: position 5 shows _timeslots[3].
        /// </summary>
        private const int HeaderCount = 2;

        /// <summary>
        /// Row 0's holder is created and bound by this adapter, always with position 0.
        /// </summary>
        private readonly DayAdapter _dayAdapter;
        /// <summary>
        /// Holds radio button ids by filter slot. Members read only slot 0, and guests read slots 0
        /// to 2 in the order of GuestGroups, so a guest's list needs at least three entries.
        /// </summary>
        private readonly IList<int> _filters;
        private readonly bool _isMember;
        /// <summary>
        /// Null means not loaded and gives one loading row; an empty list gives no rows after the
        /// two headers.
        /// </summary>
        private IList<Timeslot> _timeslots;

        public TimeslotAdapter(bool isMember, DateTime date, IList<int> filters)
        {
            _isMember = isMember;
            _filters = filters;
            _dayAdapter = new DayAdapter(date, DateTime.UtcNow);
            // A new day is redrawn in row 0, then passed on with the same arguments but with this
            // adapter as sender.
            _dayAdapter.DayChanged += (sender, e) =>
            {
                NotifyItemChanged(DayPosition);
                DayChanged?.Invoke(this, e);
            };
        }

        public event EventHandler<DayAdapter.DayChangedEventArgs> DayChanged;

        public event EventHandler<FilterChangedEventArgs> FilterChanged;

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>
        /// Null tee times count as one loading row: null gives 3 rows, an empty list 2, and five
        /// tee times 7.
        /// </summary>
        public override int ItemCount => HeaderCount + (_timeslots?.Count ?? 1);

        public override int GetItemViewType(int position)
        {
            if (position < HeaderCount)
            {
                return position;
            }

            return _timeslots == null ? ViewType.Loading : ViewType.Timeslot;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;

            switch (GetItemViewType(position))
            {
                case ViewType.Day:
                    // The holder came from _dayAdapter.OnCreateViewHolder, so it is the kind
                    // DayAdapter binds.
                    _dayAdapter.OnBindViewHolder(holder, 0);
                    break;

                case ViewType.Filter:
                    var filterViewHolder = (FilterViewHolder)holder;

                    // Members see only the member group and guests only the three guest groups;
                    // the hidden ones are not checked.
                    filterViewHolder.MemberGroup.Visibility = _isMember ? ViewStates.Visible : ViewStates.Gone;

                    foreach (var group in filterViewHolder.GuestGroups)
                    {
                        group.Visibility = _isMember ? ViewStates.Gone : ViewStates.Visible;
                    }

                    if (_isMember)
                    {
                        // Any stored value other than FriendsFilter checks AllFilter, so slot 0
                        // falls back to all.
                        filterViewHolder.MemberGroup.Check(_filters[0] == Resource.Id.FriendsFilter ? Resource.Id.FriendsFilter : Resource.Id.AllFilter);
                    }
                    else
                    {
                        for (var i = 0; i < filterViewHolder.GuestGroups.Length; i++)
                        {
                            filterViewHolder.GuestGroups[i].Check(_filters[i]);
                        }
                    }

                    break;

                case ViewType.Loading:
                    ((TextView)holder.ItemView.FindViewById(Resource.Id.primaryText)).Text = context.GetString(Resource.String.timeslots_loading);
                    break;

                case ViewType.Timeslot:
                    var viewHolder = (TimeslotViewHolder)holder;
                    var timeslot = _timeslots[position - HeaderCount];
                    // Only booked entries count; null entries give an empty list, so the count
                    // shows 0 and the friends line is hidden.
                    var players = timeslot.Entries?.Where(e => e.Booked).ToList() ?? new List<BookingEntry>();

                    // The price line's parts, in this order and joined by " · ": fee, special,
                    // nine holes, members only. A tee time with a fee and nine holes shows the
                    // formatted fee, then the holes text.
                    var price = new List<string>();

                    if (timeslot.Fee != null)
                    {
                        // The priceFormat string resource is the format string; a null fee adds
                        // nothing, and a null IsNineHole or IsAffiliatedMembersOnly counts as
                        // false below.
                        price.Add(timeslot.Fee.Value.ToString(context.GetString(Resource.String.priceFormat)));
                    }

                    if (timeslot.Discounted)
                    {
                        price.Add(context.GetString(Resource.String.timeslot_special));
                    }

                    if (timeslot.IsNineHole == true)
                    {
                        price.Add(context.GetString(Resource.String.text_format_holes, 9));
                    }

                    if (timeslot.IsAffiliatedMembersOnly == true)
                    {
                        price.Add(context.GetString(Resource.String.timeslot_members_only));
                    }

                    // An alias replaces the time; otherwise the time is converted to the device's
                    // time zone and shown as 24-hour HH:mm.
                    viewHolder.TimeText.Text = timeslot.Alias ?? timeslot.Time.ToAppTime().ToString("HH:mm");
                    viewHolder.PlayersText.Text = context.GetString(Resource.String.timeslot_players, players.Count, timeslot.MaxPlayerCount);
                    viewHolder.PriceText.Text = string.Join(" · ", price);
                    viewHolder.FriendsText.Text = string.Join(", ", players.Select(p => p.PlayerName));
                    viewHolder.FriendsText.Visibility = players.Count == 0 ? ViewStates.Gone : ViewStates.Visible;
                    break;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);

            switch (viewType)
            {
                case ViewType.Day:
                    return _dayAdapter.OnCreateViewHolder(parent, 0);

                case ViewType.Filter:
                    return new FilterViewHolder(inflater.Inflate(Resource.Layout.item_timeslot_filters, parent, false), OnFilterChecked);

                case ViewType.Loading:
                    return new LoadingViewHolder(inflater.Inflate(Resource.Layout.listitem_default_dark, parent, false));

                default:
                    return new TimeslotViewHolder(inflater.Inflate(Resource.Layout.item_timeslot, parent, false), position =>
                    {
                        // AdapterPosition is -1 while the row has no position; that value and both
                        // header rows fall below HeaderCount and are ignored.
                        if (position >= HeaderCount)
                        {
                            ItemClicked?.Invoke(this, new ItemClickedEventArgs(_timeslots[position - HeaderCount]));
                        }
                    });
            }
        }

        public void SetTimeslots(IList<Timeslot> timeslots)
        {
            // Null switches back to the loading row; the whole list, headers included, is rebound.
            _timeslots = timeslots;
            NotifyDataSetChanged();
        }

        private void OnFilterChecked(int index, int filterId)
        {
            // Rebinding the filter row checks the stored ids, and an id equal to the stored one
            // sends no event. This adapter never writes _filters, so the same choice is reported
            // again until the owner updates that slot.
            if (_filters[index] != filterId)
            {
                FilterChanged?.Invoke(this, new FilterChangedEventArgs(index, filterId));
            }
        }

        /// <summary>
        /// Index is the slot, not the group: the member group and the guest player group both
        /// report 0, and only whether the user is a member tells them apart.
        /// </summary>
        public class FilterChangedEventArgs : EventArgs
        {
            public FilterChangedEventArgs(int index, int filterId)
            {
                Index = index;
                FilterId = filterId;
            }

            public int FilterId { get; }

            public int Index { get; }
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(Timeslot item)
            {
                Item = item;
            }

            public Timeslot Item { get; }
        }

        private class FilterViewHolder : RecyclerView.ViewHolder
        {
            public FilterViewHolder(View itemView, Action<int, int> checkedHandler) : base(itemView)
            {
                MemberGroup = itemView.FindViewById<RadioGroup>(Resource.Id.MemberFilterGroup);
                MemberGroup.CheckedChange += (sender, e) => checkedHandler(0, e.CheckedId);

                GuestGroups = new[]
                {
                    itemView.FindViewById<RadioGroup>(Resource.Id.PlayerFilterGroup),
                    itemView.FindViewById<RadioGroup>(Resource.Id.PriceFilterGroup),
                    itemView.FindViewById<RadioGroup>(Resource.Id.HolesFilterGroup)
                };

                for (var i = 0; i < GuestGroups.Length; i++)
                {
                    // Each handler needs its own copy, because a lambda capturing the for variable
                    // would see its final value, 3, in every group.
                    var index = i;
                    GuestGroups[i].CheckedChange += (sender, e) => checkedHandler(index, e.CheckedId);
                }
            }

            public RadioGroup[] GuestGroups { get; }

            public RadioGroup MemberGroup { get; }
        }

        private class LoadingViewHolder : RecyclerView.ViewHolder
        {
            public LoadingViewHolder(View itemView) : base(itemView)
            {
            }
        }

        private class TimeslotViewHolder : RecyclerView.ViewHolder
        {
            public TimeslotViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
            {
                // The position is read at click time, so it follows the row after the list
                // changes.
                itemView.Click += (sender, e) => clickHandler(AdapterPosition);

                TimeText = itemView.FindViewById<TextView>(Resource.Id.timeText);
                PlayersText = itemView.FindViewById<TextView>(Resource.Id.playersText);
                PriceText = itemView.FindViewById<TextView>(Resource.Id.priceText);
                FriendsText = itemView.FindViewById<TextView>(Resource.Id.friendsText);
            }

            public TextView FriendsText { get; }

            public TextView PlayersText { get; }

            public TextView PriceText { get; }

            public TextView TimeText { get; }
        }

        private static class ViewType
        {
            public const int Day = DayPosition;
            public const int Filter = FilterPosition;
            public const int Loading = 2;
            public const int Timeslot = 3;
        }
    }
}
