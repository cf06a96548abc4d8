/*
 * Feeds a RecyclerView with search suggestions whose layout depends on whether a query is set.
 * With no query it shows one current-location row, then, if regions are known, a header and one
 * row per region. With a query it shows a clubs section (header plus clubs) and a places section
 * (header, autocomplete predictions, attribution footer), each only when its list is non-empty.
 * Section counts, view types, binding and click routing all derive from the same fields, so every
 * change must go through the setters that notify the view. SetQuery with text only stores it, so
 * SetClubs or SetPlaces must follow for the list to redraw.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;
using Google.Places;
using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.Clubs
{
    public class SearchAdapter : SectionedAdapter
    {
        /// <summary>
        /// For the three indexed events, Index is zero-based into the list last passed to SetClubs,
        /// SetPlaces or SetRegions, because the header row is subtracted.
        /// </summary>
        public event EventHandler<ItemClickedEventArgs> ClubItemClicked;
        public event EventHandler CurrentLocationItemClicked;
        public event EventHandler<ItemClickedEventArgs> PlaceItemClicked;
        public event EventHandler<ItemClickedEventArgs> RegionItemClicked;

        private IList<Club> _clubs;

        private string _currentLocation;
        private IList<Region> _regions;

        private IList<AutocompletePrediction> _places;
        private string _query;
        /// <summary>
        /// Initialised when the adapter is created, so until SetSelectedDate is called, "now" is at
        /// or after it and flagged clubs show the green-fee row.
        /// </summary>
        private DateTime _selectedDate = DateTime.UtcNow;

        /// <summary>
        /// With no query, section 0 is the single current-location row and section 1 holds the
        /// regions. With a query, the clubs section adds one header row and the places section adds
        /// a header and a footer. For example, 3 clubs and 2 places give 4 rows in each section.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            if (string.IsNullOrEmpty(_query))
            {
                if (section > 0)
                    return (_regions?.Count ?? 0) != 0 ? _regions.Count + 1 : 0;

                return 1;
            }

            if (IsClubsSection(section))
                return _clubs.Count + 1;

            if (IsPlacesSection(section))
                return _places.Count + 2;

            return 0;
        }

        /// <summary>
        /// Row 0 of every section except the current-location section is a header, so list lookups
        /// below always use positionInSection - 1.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (string.IsNullOrEmpty(_query))
            {
                // The lone current-location row reuses the place layout.
                if (section == 0)
                    return ViewType.PlaceItem;

                if (positionInSection == 0)
                    return ViewType.HeaderItem;

                return ViewType.DefaultItem;
            }

            if (IsPlacesSection(section))
            {
                if (positionInSection == 0)
                    return ViewType.HeaderItem;

                // The last row of the places section is the attribution footer, one past the last
                // prediction.
                if (positionInSection == GetItemCountInSection(section) - 1)
                    return ViewType.FooterItem;

                return ViewType.PlaceItem;
            }

            if (positionInSection == 0)
                return ViewType.HeaderItem;

            // Only reached in the clubs section, so positionInSection - 1 indexes _clubs.
            if (IsGreenFeeClubItem(positionInSection))
                return ViewType.GreenFeeClubItem;

            return ViewType.DefaultItem;
        }

        /// <summary>
        /// Must agree with GetItemCountInSection. With a query but no clubs and no places, there
        /// are no sections at all.
        /// </summary>
        public override int SectionCount
        {
            get
            {
                var count = 0;

                if (string.IsNullOrEmpty(_query))
                {
                    count++;

                    if ((_regions?.Count ?? 0) != 0)
                        count++;
                }
                else
                {
                    if ((_clubs?.Count ?? 0) != 0)
                        count++;

                    if ((_places?.Count ?? 0) != 0)
                        count++;
                }

                return count;
            }
        }

        private bool IsClubsSection(int section)
        {
            return section == 0 && (_clubs?.Count ?? 0) != 0;
        }

        private bool IsPlacesSection(int section)
        {
            // Places occupy section 0 when there are no clubs and section 1 when both lists are
            // present. For example, with 0 clubs and 4 places, section 0 is the places section.
            // With 2 clubs and 4 places, section 0 is clubs and section 1 is places.
            return (_places?.Count ?? 0) != 0 && (!IsClubsSection(section) || section == 1);
        }

        private bool IsGreenFeeClubItem(int positionInSection)
        {
            // The green fee counts as available when the selected date is at or before the current
            // UTC time. SetSelectedDate does not refresh, so rows already bound keep their old
            // type until rebound.
            var isGreenFeeAvailable = DateTime.UtcNow >= _selectedDate;
            var club = _clubs[positionInSection - 1];
            return club.HasUFP && !club.HasTBP && isGreenFeeAvailable;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;

            // Maps the flat adapter position to a section and row, the same way OnItemClick does.
            var (positionInSection, section) = GetPositionInSection(position);
            var viewType = GetItemViewType(section, positionInSection);

            if (string.IsNullOrEmpty(_query))
            {
                if (viewType == ViewType.HeaderItem)
                {
                    var headerViewHolder = (HeaderViewHolder) holder;
                    headerViewHolder.HeaderText.Text = context.GetString(Resource.String.label_search_nearby_clubs);
                }
                else if (viewType == ViewType.DefaultItem)
                {
                    var defaultViewHolder = (DefaultViewHolder) holder;
                    // Row 0 is the header, so row 1 shows _regions[0].
                    defaultViewHolder.PlaceText.Text = _regions[positionInSection - 1].Name;
                }
                else if (viewType == ViewType.PlaceItem)
                {
                    var placeViewHolder = (PlaceViewHolder) holder;
                    placeViewHolder.PlaceText.Text = context.GetString(Resource.String.label_current_location);
                    // Shows a placeholder until SetCurrentLocation supplies a non-empty string.
                    placeViewHolder.DetailsText.Text = string.IsNullOrEmpty(_currentLocation)
                        ? context.GetString(Resource.String.label_getting_current_location)
                        : _currentLocation;
                }
            }
            else
            {
                if (viewType == ViewType.HeaderItem)
                {
                    var headerViewHolder = (HeaderViewHolder) holder;
                    // In query mode a header belongs either to the clubs section or to the places
                    // section.
                    headerViewHolder.HeaderText.Text =
                        context.GetString(IsClubsSection(section)
                            ? Resource.String.label_clubs
                            : Resource.String.label_places);
                }
                else if (viewType == ViewType.DefaultItem)
                {
                    var club = _clubs[positionInSection - 1];

                    // Only the first case-insensitive occurrence of the query is coloured. If the
                    // name lacks the query, IndexOf returns -1 and the name is shown plain.
                    var startIndex = club.Name.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase);
                    var spannable = new SpannableString(club.Name);

                    var defaultHolder = (DefaultViewHolder) holder;

                    if (startIndex != -1)
                    {
                        var span = new ForegroundColorSpan(defaultHolder.TextColorSecondary);
                        spannable.SetSpan(span, startIndex, startIndex + _query.Length, SpanTypes.InclusiveExclusive);
                    }

                    defaultHolder.PlaceText.SetText(spannable, TextView.BufferType.Spannable);
                }
                else if (viewType == ViewType.GreenFeeClubItem)
                {
                    var club = _clubs[positionInSection - 1];

                    var startIndex = club.Name.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase);
                    var spannable = new SpannableString(club.Name);

                    var greenFeeClubHolder = (GreenFeeClubViewHolder) holder;

                    if (startIndex != -1)
                    {
                        var span = new ForegroundColorSpan(greenFeeClubHolder.TextColorSecondary);
                        spannable.SetSpan(span, startIndex, startIndex + _query.Length, SpanTypes.InclusiveExclusive);
                    }

                    greenFeeClubHolder.PlaceText.SetText(spannable, TextView.BufferType.Spannable);


                    // Colours the whole "green fee available" label, from 0 to its full length.
                    var detailsText = new SpannableString(context.GetString(Resource.String.label_green_fee_available));
                    var color = new Color(ContextCompat.GetColor(context, Resource.Color.colorVoucher));
                    var span2 = new ForegroundColorSpan(color);
                    detailsText.SetSpan(span2, 0, detailsText.Length(), SpanTypes.InclusiveExclusive);
                    greenFeeClubHolder.DetailsText.SetText(detailsText, TextView.BufferType.Spannable);
                }
                else if (viewType == ViewType.PlaceItem)
                {
                    var placeHolder = (PlaceViewHolder) holder;
                    var placePrediction = _places[positionInSection - 1];
                    // The Places SDK applies the given style to the parts of the prediction that
                    // match the typed input.
                    placeHolder.PlaceText.SetText(placePrediction.GetPrimaryText(
                        new ForegroundColorSpan(placeHolder.TextColorSecondary)), TextView.BufferType.Spannable);
                    placeHolder.DetailsText.SetText(placePrediction.GetSecondaryText(
                        new ForegroundColorSpan(placeHolder.TextColorSecondary)), TextView.BufferType.Spannable);
                }
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);

            // Club and region rows share this layout. The rows differ only in what
            // OnBindViewHolder writes.
            if (viewType == ViewType.DefaultItem)
                return new DefaultViewHolder(
                    inflater.Inflate(Resource.Layout.listitem_default_dark, parent, false), OnItemClick);
            if (viewType == ViewType.GreenFeeClubItem)
                return new GreenFeeClubViewHolder(
                    inflater.Inflate(Resource.Layout.listitem_default_two_line, parent, false), OnItemClick);
            // The footer gets no click handler, so tapping it raises no event.
            if (viewType == ViewType.FooterItem)
                return new PlaceFooterViewHolder(
                    inflater.Inflate(Resource.Layout.listitem_powered_by_google, parent, false));
            if (viewType == ViewType.PlaceItem)
                return new PlaceViewHolder(inflater.Inflate(Resource.Layout.listitem_place, parent, false), OnItemClick);


            // Headers, and any view type not matched above, use the header layout.
            return new HeaderViewHolder(inflater.Inflate(Resource.Layout.listitem_header, parent, false));
        }

        /// <summary>
        /// Checks run in this order because IsPlacesSection can also be true for section 0. The
        /// current-location branch is reached for section 0 only when neither clubs nor places are
        /// present. Any other section is treated as the regions section.
        /// </summary>
        private void OnItemClick(int position)
        {
            var (positionInSection, section) = GetPositionInSection(position);

            if (IsClubsSection(section))
                ClubItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            else if (IsPlacesSection(section))
                PlaceItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            else if (section == 0)
                CurrentLocationItemClicked?.Invoke(this, EventArgs.Empty);
            else
                RegionItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
        }

        public void SetClubs(IList<Club> clubs)
        {
            _clubs = clubs;
            // Replaces the list reference and redraws everything, since section count and sizes
            // may change.
            NotifyDataSetChanged();
        }

        public void SetCurrentLocation(string location)
        {
            _currentLocation = location;

            // Position 0 is the current-location row only in the no-query layout. With a query it
            // is a header, so nothing is refreshed.
            if (string.IsNullOrEmpty(_query))
                NotifyItemChanged(0);
        }

        public void SetPlaces(IList<AutocompletePrediction> places)
        {
            _places = places;
            NotifyDataSetChanged();
        }

        public void SetQuery(string query)
        {
            // A blank query resets to the default layout by dropping clubs and places, which also
            // stops the clubs and places sections being chosen over regions.
            if (string.IsNullOrWhiteSpace(query))
            {
                _clubs = null;
                _places = null;
                _query = null;
                NotifyDataSetChanged();
            }
            else
            {
                // No refresh here. The view updates when the matching results arrive through
                // SetClubs or SetPlaces.
                _query = query;
            }
        }

        public void SetRegions(IList<Region> regions)
        {
            _regions = regions;
            NotifyDataSetChanged();
        }

        public void SetSelectedDate(DateTime date)
        {
            // Only affects rows bound afterwards, since no change notification is sent.
            _selectedDate = date;
        }

        /// <summary>
        /// Values passed between GetItemViewType and OnCreateViewHolder. They only need to be
        /// distinct.
        /// </summary>
        private static class ViewType
        {
            public const int DefaultItem = 0;
            public const int PlaceItem = 1;
            public const int FooterItem = 2;
            public const int HeaderItem = 3;
            public const int GreenFeeClubItem = 4;
        }

        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int index)
            {
                Index = index;
            }

            public int Index { get; }
        }

        private class DefaultViewHolder : RecyclerView.ViewHolder
        {
            public DefaultViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                // AdapterPosition is read when the click happens, so a recycled holder reports the
                // row it currently shows.
                itemView.Click += (sender, e) => handler(AdapterPosition);
                PlaceText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                // The secondary text colour is read from the item's theme once per holder and
                // reused as the highlight colour for query matches.
                TextColorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);
            }

            public TextView PlaceText { get; }

            public Color TextColorSecondary { get;  }
        }

        private class PlaceFooterViewHolder : RecyclerView.ViewHolder
        {
            public PlaceFooterViewHolder(View itemView) : base(itemView)
            {
            }
        }

        private class PlaceViewHolder : RecyclerView.ViewHolder
        {
            public PlaceViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                DetailsText = itemView.FindViewById<TextView>(Resource.Id.details);
                PlaceText = itemView.FindViewById<TextView>(Resource.Id.placeText);
                // Same click wiring as DefaultViewHolder. The place layout uses its own view ids
                // for the two text lines.
                TextColorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);
            }

            public TextView DetailsText { get; }

            public TextView PlaceText { get; }

            public Color TextColorSecondary { get; }
        }

        private class GreenFeeClubViewHolder : RecyclerView.ViewHolder
        {
            public GreenFeeClubViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                PlaceText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                DetailsText = itemView.FindViewById<TextView>(Resource.Id.details);
                // Two-line club row. DetailsText carries the green-fee label set in
                // OnBindViewHolder.
                TextColorSecondary = StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorSecondary);
            }

            public TextView PlaceText { get; }

            public Color TextColorSecondary { get; }

            public TextView DetailsText { get; }
        }
    }
}
