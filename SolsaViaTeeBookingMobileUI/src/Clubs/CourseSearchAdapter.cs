/*
 * Feeds a sectioned RecyclerView for a club search screen that has two modes, chosen by whether a
 * query is set. With no query it shows a single current-location row in section 0 and, when
 * regions are loaded, a header plus one row per region in section 1. With a query it shows a clubs
 * section of matching courses and a places section of autocomplete predictions with a header and
 * footer, each section present only when its list is non-empty. SectionCount,
 * GetItemCountInSection and GetItemViewType must agree on this layout, because binding and click
 * handling subtract one from the position in section to skip the header and index the matching
 * list. Callers push data through the Set methods, which store it and ask the view to refresh.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;
using Google.Places;
using Macaron.Widgets;
using Math = Java.Lang.Math;
using Object = Java.Lang.Object;
using String = Java.Lang.String;

namespace SolsaVia.TeeBooking.Mobile.UI.Clubs
{
    public class CourseSearchAdapter : SectionedAdapter
    {
        /// <summary>
        /// Text shown under the current-location row; while it is null or empty the row shows a
        /// fetching message instead.
        /// </summary>
        string _currentLocation;
        /// <summary>
        /// Null or empty means browse mode (location and regions); any other value puts every
        /// layout method in search mode and is the substring highlighted in course names.
        /// </summary>
        string _query;

        IList<Course> _courses;
        IList<Region> _regions;
        IList<AutocompletePrediction> _places;
        Color? _textColorPrimary;
        string _location;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            // Most sections start with a header at position 0, so list rows below use
            // positionInSection - 1 as their list index.
            var (positionInSection, section) = GetPositionInSection(position);
            var viewType = GetItemViewType(section, positionInSection);

            if (string.IsNullOrEmpty(_query))
            {
                if (viewType == ViewType.HeaderItem)
                {
                    var header = (HeaderViewHolder) holder;
                    header.HeaderText.Text = context.GetString(Resource.String.clubs_search_header_places_near);
                }
                else if (viewType == ViewType.DefaultItem)
                {
                    var defaultVh = (DefaultViewHolder) holder;
                    // Region rows start at position 1 because position 0 of the regions section is
                    // its header.
                    defaultVh.PlaceText.Text = _regions[positionInSection - 1].Name;
                }
                else if (viewType == ViewType.PlaceItem)
                {
                    var placeViewHolder = (PlaceViewHolder) holder;
                    placeViewHolder.PlaceText.Text = context.GetString(Resource.String.clubs_search_use_my_current_location);
                    placeViewHolder.DetailsText.Text = string.IsNullOrEmpty(_currentLocation) ? context.GetString(Resource.String.clubs_search_fetching_location) : _currentLocation;
                }
            }
            else
            {
                if (viewType == ViewType.HeaderItem)
                {
                    var header = (HeaderViewHolder) holder;
                    // In search mode section 0 is the clubs section only when courses exist;
                    // otherwise this header belongs to the places section.
                    header.HeaderText.Text = IsClubsSection(section)
                        ? context.GetString(Resource.String.clubs_search_header_clubs)
                        : context.GetString(Resource.String.clubs_search_header_places);
                }
                else if (viewType == ViewType.DefaultItem)
                {
                    var course = _courses[positionInSection - 1];
                    // Case-insensitive search for the query inside the name; for example name Palm
                    // Springs and query spr give index 5, so characters 5 up to 8 are tinted.
                    var index = course.Name.IndexOf(_query, StringComparison.InvariantCultureIgnoreCase);

                    var text = new SpannableString(course.Name);

                    var defaultVh = (DefaultViewHolder) holder;
                    // IndexOf returns -1 when the query does not occur in the name, and the name
                    // is then shown without a highlight.
                    if (index != -1)
                    {
                        text.SetSpan(new ForegroundColorSpan(defaultVh.TextColorSecondary), 
                            index, 
                            index + _query.Length, SpanTypes.ExclusiveExclusive);
                    }

                    defaultVh.PlaceText.SetText(text, TextView.BufferType.Spannable);
                }
                else if (viewType == ViewType.PlaceItem)
                {
                    var place = _places[positionInSection - 1];
                    var placeViewHolder = (PlaceViewHolder) holder;
                    // The Places SDK applies the given span to the parts of the prediction that
                    // match the typed input, here tinting them with the secondary color.
                    var primaryText = place.GetPrimaryText(new ForegroundColorSpan(placeViewHolder.TextColorSecondary));
                    placeViewHolder.PlaceText.SetText(primaryText, TextView.BufferType.Spannable);

                    var secondaryText = place.GetSecondaryText(new ForegroundColorSpan(placeViewHolder.TextColorSecondary));
                    placeViewHolder.DetailsText.SetText(secondaryText, TextView.BufferType.Spannable);
                }
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);
            // Header type 0 and any other type not matched below fall through to the header layout
            // at the end.
            if (viewType == ViewType.DefaultItem)
            {
                var view = inflater.Inflate(Resource.Layout.view_club_row, parent, false);
                // Course and region rows share this layout and click handler; OnItemClick decides
                // which event to raise from the section.
                return new DefaultViewHolder(view, OnItemClick);
            }

            if (viewType == ViewType.FooterItem)
            {
                var view = inflater.Inflate(Resource.Layout.view_places_footer, parent, false);
                // The footer holder gets no click handler, so taps on it raise no event.
                return new PlaceFooterViewHolder(view);
            }

            if (viewType == ViewType.PlaceItem)
            {
                var view = inflater.Inflate(Resource.Layout.view_place, parent, false);
                return new PlaceViewHolder(view, OnItemClick);
            }

            var headerView = inflater.Inflate(Resource.Layout.header_club_filter, parent, false);
            return new HeaderViewHolder(headerView);
        }

        public void SetResults(IList<Course> results)
        {
            _courses = results;
            NotifyDataSetChanged();
        }

        public void SetResults(IList<Course> results, string query)
        {
            // A null query is stored as empty, which puts the adapter in browse mode rather than
            // search mode.
            _query = query ?? string.Empty;
            SetResults(results);
        }

        public void SetLocation(string location)
        {
            _location = location;
            // Stores the value and rebinds only the item at adapter position 1 rather than the
            // whole list.
            NotifyItemChanged(1);
        }

        public void SetPlaces(IList<AutocompletePrediction> places)
        {
            _places = places;
            NotifyDataSetChanged();
        }

        public void SetQuery(string query)
        {
            // A blank query clears both result lists, so old search results are not shown when
            // search mode returns, and refreshes the list into browse mode.
            if (string.IsNullOrWhiteSpace(query))
            {
                _courses = null;
                _places = null;
                _query = null;
                NotifyDataSetChanged();
            }
            else
            {
                // A non-blank query is only stored here; the display refreshes when SetResults or
                // SetPlaces is called next.
                _query = query;
            }
        }

        public void SetRegions(IList<Region> regions)
        {
            _regions = regions;
            NotifyDataSetChanged();
        }

        public override int GetItemCountInSection(int section)
        {
            if (string.IsNullOrEmpty(_query))
            {
                if (section == 0)
                    return 1; // Only location item
                
                // No items when regions are null or empty, matching SectionCount, which then
                // leaves this section out.
                if (_regions?.Count is 0 or null)
                    return 0;
                
                return _regions.Count + 1; // +1 for header
            }

            // Example: two courses give 3 items, the header at 0 and the courses at 1 and 2.
            if (IsClubsSection(section))
                return _courses.Count + 1; // +1 for header

            // Example: three predictions give 5 items: header at 0, places at 1 to 3, footer at 4.
            if (IsPlacesSection(section))
                return _places.Count + 2; // +2 for header and footer

            return 0;
        }

        public override int GetItemViewType(int section, int positionInSection)
        {
            if (string.IsNullOrEmpty(_query))
            {
                if (section == 0)
                {
                    return ViewType.PlaceItem;
                }

                return positionInSection == 0
                    ? ViewType.HeaderItem
                    : ViewType.DefaultItem;
            }

            if (IsPlacesSection(section))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                // The last position in the places section is the footer, which follows the header
                // and every prediction.
                if (positionInSection == GetItemCountInSection(section) - 1)
                {
                    return ViewType.FooterItem;
                }

                return ViewType.PlaceItem;
            }

            // Remaining search-mode sections are the clubs section, laid out as a header followed
            // by course rows.
            return positionInSection == 0
                ? ViewType.HeaderItem
                : ViewType.DefaultItem;
        }

        public override int SectionCount
        {
            get
            {
                var result = 0;
                // Browse mode always has the location section and adds the regions section only
                // for a non-empty list; search mode counts only non-empty result lists, so it can
                // be zero.
                if (string.IsNullOrEmpty(_query))
                {
                    result++;
                    if (_regions?.Count is not null and not 0)
                        result++;
                }
                else
                {
                    if (_courses?.Count is not null and not 0)
                        result++;
                    if (_places?.Count is not null and not 0)
                        result++;
                }

                return result;
            }
        }

        /// <summary>
        /// The clubs section exists only in search mode, only at section 0, and only if there are
        /// courses.
        /// </summary>
        bool IsClubsSection(int section) => !string.IsNullOrEmpty(_query) && section == 0 && _courses?.Count is not null and not 0;

        /// <summary>
        /// The places section needs a query and predictions; it is section 1 when a clubs section
        /// comes first and otherwise takes section 0.
        /// </summary>
        bool IsPlacesSection(int section) => !string.IsNullOrEmpty(_query) && _places?.Count is not null and not 0 && (!IsClubsSection(section) || section == 1);

        public event EventHandler<ItemClickedEventArgs> ClubItemClicked;
        public event EventHandler CurrentLocationItemClicked;
        public event EventHandler<ItemClickedEventArgs> PlaceItemClicked;
        public event EventHandler<ItemClickedEventArgs> RegionItemClicked;

        void OnItemClick(int position)
        {
            // AdapterPosition is NoPosition when the holder has no current position in the
            // adapter, so there is nothing to report.
            if (position == RecyclerView.NoPosition)
                return;

            var (positionInSection, section) = GetPositionInSection(position);
            // The clubs and places checks both return false in browse mode, leaving section 0 for
            // the location row and any other section for regions; indexes passed out exclude the
            // header.
            if (IsClubsSection(section))
                ClubItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            else if (IsPlacesSection(section))
                PlaceItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            else if (section == 0)
                CurrentLocationItemClicked?.Invoke(this, EventArgs.Empty);
            else
                RegionItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
        }

        public void SetCurrentLocation(string location)
        {
            _currentLocation = location;
            // In browse mode the location row is adapter position 0; in search mode that row is
            // not shown, so no rebind is requested.
            if (string.IsNullOrEmpty(_query))
                NotifyItemChanged(0);
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int index)
            {
                Index = index;
            }

            public int Index { get; }
        }

        class HeaderViewHolder : RecyclerView.ViewHolder
        {
            public HeaderViewHolder(View itemView)
                : base(itemView)
            {
                // The header layout's root view is itself the TextView, so it is cast directly.
                HeaderText = (TextView) itemView;
            }

            public TextView HeaderText { get; }
        }

        class ItemViewHolder : RecyclerView.ViewHolder
        {
            public ItemViewHolder(View itemView, Action<int> itemClickHandler)
                : base(itemView)
            {
                // The position is read at tap time, not at creation, because a holder is reused
                // for different rows.
                itemView.Click += delegate { itemClickHandler(AdapterPosition); };
                ClubTextView = itemView.FindViewById<TextView>(Resource.Id.card_club_name);
                DistanceTextView = itemView.FindViewById<TextView>(Resource.Id.card_club_distance);
            }

            public TextView ClubTextView { get; }
            public TextView DistanceTextView { get; }
        }

        class DefaultViewHolder : RecyclerView.ViewHolder
        {
            public DefaultViewHolder(View itemView, Action<int> handler)
                : base(itemView)
            {
                itemView.Click += delegate { handler(AdapterPosition); };
                PlaceText = itemView.FindViewById<TextView>(Resource.Id.text);

                // Secondary text color is read from the theme once per holder and used to
                // highlight the query in course names.
                TextColorSecondary = itemView.Context.GetStyleAttributeColor(Android.Resource.Attribute.TextColorSecondary);
            }

            public TextView PlaceText { get; }

            public Color TextColorSecondary { get; }
        }

        class PlaceFooterViewHolder : RecyclerView.ViewHolder
        {
            public PlaceFooterViewHolder(View itemView) : base(itemView)
            {
            }
        }

        class PlaceViewHolder : RecyclerView.ViewHolder
        {
            public PlaceViewHolder(View itemView, Action<int> handler)
                : base(itemView)
            {
                itemView.Click += delegate { handler(AdapterPosition); };
                DetailsText = itemView.FindViewById<TextView>(Resource.Id.details_text);
                PlaceText = itemView.FindViewById<TextView>(Resource.Id.text);

                TextColorSecondary = itemView.Context.GetStyleAttributeColor(Android.Resource.Attribute.TextColorSecondary);
            }

            public TextView DetailsText { get; }
            public TextView PlaceText { get; }
            public Color TextColorSecondary { get; }
        }

        static class ViewType
        {
            /// <summary>
            /// View type ids returned by GetItemViewType and switched on in OnCreateViewHolder and
            /// OnBindViewHolder.
            /// </summary>
            public const int HeaderItem = 0;
            public const int Course = 3;
            public const int PlaceItem = 2;
            public const int DefaultItem = 1;
            public const int FooterItem = 4;
        }
    }
}
