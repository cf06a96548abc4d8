/*
 * Feeds a sectioned RecyclerView list that can show the user's bookings, auto bookings, green fee
 * payments, today's club prices, booking suggestions and active scorecards, followed by one
 * padding row. SetData stores every collection at once and forces a full rebind, after which
 * SectionCount, the Is...Section predicates and CountShown work out each section's index from
 * which collections are non-empty. GetItemViewType, OnBindViewHolder and OnItemClick each turn a
 * flat adapter position into a (positionInSection, section) pair through GetPositionInSection.
 * Position 0 of each section is its header, so data indices are positionInSection - 1. View
 * holders report clicks as adapter positions to OnItemClick, which maps them back and raises the
 * matching public event, while the scorecard footer's button raises ActionButtonClicked.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using Macaron.Utilities;
using Macaron.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    /// <summary>
    /// A section exists only while its collection is non-empty (or, for scorecards, while a
    /// check-in record is set), so indices shift whenever SetData changes which collections have
    /// items.
    /// </summary>
    public class BookingAdapter : SectionedAdapter
    {
        /// <summary>
        /// The references passed to SetData are kept as given and read on every count, bind and
        /// click.
        /// </summary>
        private IList<AutoBooking> _autoBookings;
        private IList<Booking> _bookings;
        /// <summary>
        /// Holds both AutoBookingSuggestion and BookingSuggestion entries, and the runtime type of
        /// each entry picks its row layout.
        /// </summary>
        private IList<IBookingSuggestion> _bookingSuggestions;
        /// <summary>
        /// Only the entry at index 0 is ever bound, because the today's-prices section always
        /// reports two rows.
        /// </summary>
        private IList<ClubAvailability> _greenFeeClubs;
        private IList<FeePaymentReceipt> _greenFeePayments;
        private IList<Scorecard> _scorecards;
        /// <summary>
        /// Inserted into the today's-prices header text; SetLocation rebinds that header when it
        /// changes.
        /// </summary>
        private string _location;
        /// <summary>
        /// Lazily filled from the theme on the first green fee club bind and reused for every later
        /// bind.
        /// </summary>
        private Color? _textColorPrimary;
        /// <summary>
        /// When set, it adds a footer row to the scorecards section and can make that section
        /// appear even with no scorecards.
        /// </summary>
        private CheckInAtClub _checkInRecord;

        /// <summary>
        /// Position in the args is the zero-based index into the auto bookings list, with the
        /// header row already removed.
        /// </summary>
        public event EventHandler<ItemClickedEventArgs> AutoBookingItemClicked;

        /// <summary>
        /// Position in the args is the zero-based index into the bookings list.
        /// </summary>
        public event EventHandler<ItemClickedEventArgs> BookingItemClicked;

        /// <summary>
        /// Position in the args is the club's index in the green fee clubs list, which is 0 in
        /// practice since only one club row exists.
        /// </summary>
        public event EventHandler<ItemClickedEventArgs> GreenFeeClubItemClicked;

        public event EventHandler<ViewPaymentsClickedEventArgs> ViewGreenFeePaymentItemsClicked;

        public event EventHandler<ActiveScorecardItemClickedEventArgs> ActiveScorecardItemClicked;

        /// <summary>
        /// Raised from the scorecard footer's action button, whether it reads as check-in or
        /// pay-now.
        /// </summary>
        public event EventHandler<EventArgs> ActionButtonClicked;

        /// <summary>
        /// Carries an index into the clicked section's backing list, not a raw adapter position.
        /// </summary>
        public class ItemClickedEventArgs : EventArgs
        {
            public ItemClickedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        /// <summary>
        /// Carries no data, because a tap on the payments row is reported for the payments section
        /// as a whole.
        /// </summary>
        public class ViewPaymentsClickedEventArgs : EventArgs
        {
        }

        /// <summary>
        /// Carries the scorecard object itself rather than an index.
        /// </summary>
        public class ActiveScorecardItemClickedEventArgs : EventArgs
        {
            public Scorecard Scorecard { get; set; }
        }

        /// <summary>
        /// Tests the section predicates in a fixed order; any section that matches none of them and
        /// is not the last is treated as the suggestions section.
        /// </summary>
        public override int GetItemCountInSection(int section)
        {
            if (IsBookingsSection(section))
            {
                // Always an extra item on top for "Bookings" / "Suggested Bookings" header item.
                return _bookings.Count + 1;
            }

            if (IsAutoBookingsSection(section))
            {
                // Always an extra item on top for "Auto Bookings" / "Suggested Auto Bookings" header items.
                return _autoBookings.Count + 1;
            }

            // A fixed header plus one content row, however many clubs the list holds.
            if (IsGreenFeeClubSection(section))
            {
                return 2; // Header + Content
            }

            // Likewise a fixed header plus one row, however many payments there are.
            if (IsPaymentsSection(section))
            {
                return 2; // Header + Content
            }

            // For example, three scorecards with a check-in record give 3 + 1 + 1 = 5 rows, and no
            // scorecards with a record give 1 + 1 = 2 (header and footer).
            if (IsScorecardsSection(section))
            {
                // Always an extra item on top for "Active Scorecard" header item, plus a footer for a check-in record
                return ((_scorecards?.Count ?? 0) == 0 ? 1 : _scorecards.Count + 1) + (_checkInRecord == null ? 0 : 1);
            }

            // The last section always holds the single padding row counted by SectionCount.
            if (section == SectionCount - 1)
            {
                return 1; // Footer
            }

            // A null suggestions list yields an empty section here.
            return _bookingSuggestions == null ? 0
                // Always an extra item on top for "Suggested Bookings" header
                // item.
                : _bookingSuggestions.Count + 1;
        }


        /// <summary>
        /// Must mirror GetItemCountInSection's section order, since the types returned here decide
        /// which holder OnCreateViewHolder builds and which branch OnBindViewHolder takes.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (IsBookingsSection(section))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                return ViewType.BookingItem;
            }

            if (IsAutoBookingsSection(section))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                return ViewType.AutoBookingItem;
            }

            if (IsGreenFeeClubSection(section))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                return ViewType.GreenFeeClubItem;
            }

            if (IsPaymentsSection(section))
            {
                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }

                return ViewType.GreenFeePaymentItem;
            }

            if (IsScorecardsSection(section))
            {
                // The footer's position depends on the section's count, so it is recomputed here
                // rather than kept.
                var sectionItemCount = GetItemCountInSection(section);

                if (positionInSection == 0)
                {
                    return ViewType.HeaderItem;
                }
                else
                {
                    // The last row is a footer only when a check-in record exists; otherwise every
                    // row after the header is a scorecard.
                    if (_checkInRecord != null && positionInSection == sectionItemCount - 1)
                    {
                        return ViewType.FooterItem; // Note
                    }

                    return ViewType.ScorecardItem;
                }
            }

            if (section == SectionCount - 1)
            {
                return ViewType.PaddingItem;
            }

            if (positionInSection == 0)
            {
                return ViewType.HeaderItem;
            }

            // A suggestion row uses the auto booking or booking layout according to the runtime
            // type of the entry.
            return _bookingSuggestions[positionInSection - 1] is AutoBookingSuggestion
                ? ViewType.AutoBookingItem
                : ViewType.BookingItem;
        }

        /// <summary>
        /// Looks up the row's section and type again, then fills the holder from the collection
        /// that owns that section.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;

            // GetPositionInSection maps the flat position to the row within its section and the
            // section index.
            var (positionInSection, section) = GetPositionInSection(position);
            var viewType = GetItemViewType(section, positionInSection);

            // Auto booking rows occur both in the auto bookings section and among suggestions, so
            // the section decides which list feeds them.
            if (viewType == ViewType.AutoBookingItem)
            {
                var autoBookingHolder = (AutoBookingViewHolder)holder;
                if (IsAutoBookingsSection(section))
                {
                    var autoBooking = _autoBookings[positionInSection - 1];
                    autoBookingHolder.ClubText.Text = autoBooking.Club.Name;
                    autoBookingHolder.DateText.Text =
                        context.GetString(Resource.String.booking_item_AutoBookingDate,
                            autoBooking.StartDate.ToAppTime().ToJavaDate());
                    // The count is passed twice: once to choose the plural form and once as the
                    // format argument.
                    autoBookingHolder.PlayersText.Text = context.Resources.GetQuantityString(
                        Resource.Plurals.booking_item_AutoBookingPlayerCount,
                        autoBooking.Entries.Count,
                        autoBooking.Entries.Count);
                    // Formats the start and end times separately with the same time format, then
                    // inserts both into the times string.
                    autoBookingHolder.TimeText.Text =
                        context.GetString(Resource.String.booking_item_AutoBookingTimes,
                            context.GetString(Resource.String.booking_item_AutoBookingTime_Format, autoBooking.StartDate.ToAppTime().ToJavaDate()),
                            context.GetString(Resource.String.booking_item_AutoBookingTime_Format, autoBooking.EndDate.ToAppTime().ToJavaDate()));
                }
                else
                {
                    // The cast matches because GetItemViewType returned AutoBookingItem only for
                    // an AutoBookingSuggestion at this index.
                    var autoBookingSuggestion =
                        (AutoBookingSuggestion)_bookingSuggestions[positionInSection - 1];
                    autoBookingHolder.ClubText.Text = autoBookingSuggestion.Club.Name;
                    autoBookingHolder.DateText.Text =
                        context.GetString(Resource.String.booking_item_AutoBookingDate,
                            autoBookingSuggestion.StartDate.ToAppTime().ToJavaDate());
                    // Suggestions have no entries yet, so the player line shows MaxPlayerCount.
                    autoBookingHolder.PlayersText.Text = context.Resources.GetQuantityString(
                        Resource.Plurals.booking_item_AutoBookingPlayerCount,
                        autoBookingSuggestion.MaxPlayerCount,
                        autoBookingSuggestion.MaxPlayerCount);
                    autoBookingHolder.TimeText.Text =
                        context.GetString(Resource.String.booking_item_AutoBookingTimes,
                            context.GetString(Resource.String.booking_item_AutoBookingTime_Format, autoBookingSuggestion.StartDate.ToAppTime().ToJavaDate()),
                            context.GetString(Resource.String.booking_item_AutoBookingTime_Format, autoBookingSuggestion.EndDate.ToAppTime().ToJavaDate()));
                }
            }
            else if (viewType == ViewType.BookingItem)
            {
                var bookingHolder = (BookingViewHolder)holder;
                // Booking rows likewise come either from real bookings, which show the course
                // name, or from BookingSuggestion entries, which show the club name.
                if (IsBookingsSection(section))
                {
                    var booking = _bookings[positionInSection - 1];
                    bookingHolder.ClubText.Text = booking.CourseName;
                    bookingHolder.DateText.Text =
                        context.GetString(Resource.String.booking_item_BookingDate,
                            booking.Date.ToAppTime().ToJavaDate());
                    bookingHolder.PlayersText.Text = context.Resources.GetQuantityString(
                        Resource.Plurals.booking_item_PlayerCount,
                        booking.Entries.Count,
                        booking.Entries.Count);
                }
                else
                {
                    var bookingSuggestion =
                        (BookingSuggestion)_bookingSuggestions[positionInSection - 1];
                    bookingHolder.ClubText.Text = bookingSuggestion.Club.Name;
                    bookingHolder.DateText.Text =
                        context.GetString(Resource.String.booking_item_BookingDate,
                            bookingSuggestion.Date.ToAppTime().ToJavaDate());
                    bookingHolder.PlayersText.Text = context.Resources.GetQuantityString(
                        Resource.Plurals.booking_item_PlayerCount,
                        bookingSuggestion.MaxPlayerCount,
                        bookingSuggestion.MaxPlayerCount);
                }
            }
            else if (viewType == ViewType.GreenFeeClubItem)
            {
                // With an empty club list the row is left unbound.
                if ((_greenFeeClubs?.Count ?? 0) != 0)
                {
                    var clubHolder = (GreenFeeClubViewHolder)holder;
                    // positionInSection is always 1 here, so this reads the first club.
                    var club = _greenFeeClubs[positionInSection - 1];
                    clubHolder.ClubText.Text = club.Club.Name;
                    clubHolder.PlayNowText.Text = context.GetString(Resource.String.clubs_item_PlayNow);
                    var materialIconColor = new Color(ContextCompat.GetColor(context, Resource.Color.material_icon));
                    var holesText = context.GetString(Resource.String.clubs_item_Holes, club.Holes);
                    // The formatted holes text must contain the golf ball glyph character, because
                    // both spans start at the index found here.
                    var faGolfBallIndex = holesText.IndexOf((char)FontAwesome.GolfBall, StringComparison.Ordinal);
                    var holesSpan = new SpannableString(holesText);
                    // The icon typeface span covers MaterialIconSpanLength characters from the
                    // glyph, and the colour span below covers the same range.
                    holesSpan.SetSpan(
                        new MaterialIconsTypefaceSpan(
                            context),
                        faGolfBallIndex,
                        faGolfBallIndex + MaterialIconsTypefaceSpan.MaterialIconSpanLength,
                        SpanTypes.ExclusiveExclusive);
                    holesSpan.SetSpan(
                        new ForegroundColorSpan(materialIconColor),
                        faGolfBallIndex,
                        faGolfBallIndex + MaterialIconsTypefaceSpan.MaterialIconSpanLength,
                        SpanTypes.ExclusiveExclusive);
                    clubHolder.HolesText.SetText(holesSpan, TextView.BufferType.Spannable);
                    // The distance line is cleared when no distance is known, so a recycled holder
                    // does not keep the previous club's distance.
                    if (club.Distance != null)
                    {
                        var distanceText = context.GetString(Resource.String.clubs_item_DistanceDetail_AwayFormat, club.Distance);
                        var faMapMarkerAltIndex = distanceText.IndexOf((char)FontAwesome.MapMarker, StringComparison.Ordinal);
                        var distanceSpan = new SpannableString(distanceText);
                        distanceSpan.SetSpan(
                            new MaterialIconsTypefaceSpan(
                                context),
                            faMapMarkerAltIndex,
                            faMapMarkerAltIndex + MaterialIconsTypefaceSpan.MaterialIconSpanLength,
                            SpanTypes.ExclusiveExclusive);
                        distanceSpan.SetSpan(
                            new ForegroundColorSpan(materialIconColor),
                            faMapMarkerAltIndex,
                            faMapMarkerAltIndex + MaterialIconsTypefaceSpan.MaterialIconSpanLength,
                            SpanTypes.ExclusiveExclusive);
                        clubHolder.DistanceText.SetText(distanceSpan, TextView.BufferType.Spannable);
                    }
                    else
                    {
                        clubHolder.DistanceText.Text = null;
                    }

                    // The theme colour is read once and cached in the field for later binds.
                    if (_textColorPrimary == null)
                    {
                        _textColorPrimary = StyleUtil.GetStyleAttributeColor(context, Android.Resource.Attribute.TextColorPrimary);
                    }
                    // Highlighted prices use the accent colour; others use the theme's primary
                    // text colour.
                    var priceColor = club.HighlightPrice ? new Color(ContextCompat.GetColor(context, Resource.Color.accent_teebooking)): _textColorPrimary.Value;

                    // For example, annotation "Members" and price "45.00" give "Members" + newline
                    // + "45.00", 13 characters, with the annotation covering 0 to 7.
                    string priceText = string.IsNullOrWhiteSpace(club.PriceAnnotation)
                        ? string.Empty
                        : $"{club.PriceAnnotation}{Environment.NewLine}";
                    priceText += club.Price;
                    var span = new SpannableString(priceText);
                    if (!string.IsNullOrWhiteSpace(club.PriceAnnotation))
                    {
                        span.SetSpan(new TextAppearanceSpan(context, Resource.Style.TextAppearance_Caption), 0,
                            club.PriceAnnotation.Length,
                            SpanTypes.ExclusiveExclusive);
                        span.SetSpan(new ForegroundColorSpan(priceColor), 0,
                            club.PriceAnnotation.Length,
                            SpanTypes.ExclusiveExclusive);
                    }

                    // Bold starts after the annotation and its newline (at 8 in the example
                    // above), which relies on the newline being a single character, as it is on
                    // Android; with no annotation the whole price is bold.
                    span.SetSpan(new StyleSpan(Android.Graphics.TypefaceStyle.Bold),
                        string.IsNullOrWhiteSpace(club.PriceAnnotation) ? 0 : club.PriceAnnotation.Length + 1, priceText.Length,
                        SpanTypes.ExclusiveExclusive);
                    clubHolder.PriceText.SetText(span, TextView.BufferType.Spannable);

                    // Colours the whole price view, so the annotation's own colour span gives the
                    // same colour there.
                    clubHolder.PriceText.SetTextColor(priceColor);
                }
            }
            else if (viewType == ViewType.GreenFeePaymentItem)
            {
                var viewHolder = (ClubGreenFeePaymentViewHolder)holder;
                var payment = _greenFeePayments[positionInSection - 1];
                // The payments row shows a fixed title string and no per-payment details.
                viewHolder.Title.Text = context.GetString(Resource.String.clubs_item_Payment);
            }
            else if (viewType == ViewType.HeaderItem)
            {
                var headerHolder = (HeaderViewHolder)holder;
                // Starts from the suggestions header, which is kept when no other section
                // predicate matches.
                var headerId = Resource.String.booking_item_SuggestedBookingsHeader;
                if (IsBookingsSection(section))
                {
                    headerId = Resource.String.booking_item_MyBookingsHeader;
                }
                else if (IsAutoBookingsSection(section))
                {
                    headerId = Resource.String.booking_item_AutoBookingsHeader;
                }
                else if (IsGreenFeeClubSection(section))
                {
                    headerId = Resource.String.clubs_item_TodayPricesHeader;
                }
                else if (IsPaymentsSection(section))
                {
                    headerId = Resource.String.clubs_item_MyPaymentsHeader;
                }
                else if (IsScorecardsSection(section))
                {
                    headerId = Resource.String.activeScorecards_activeScoreCardHeader;
                }

                // Only the today's-prices header string takes an argument, the current location.
                headerHolder.HeaderText.Text = IsGreenFeeClubSection(section)
                    ? context.GetString(headerId, _location)
                    : context.GetString(headerId);
            }
            else if (viewType == ViewType.ScorecardItem)
            {
                var activeScorecardViewHolder = (ActiveScorecardViewHolder)holder;
                var scorecard = _scorecards[positionInSection - 1];
                activeScorecardViewHolder.CardNo.Text = scorecard.CardNo.ToString();
                activeScorecardViewHolder.ClubText.Text = scorecard.Club.ClubName;
                // For example, an 18-hole card whose marker is named "Yellow" reads "18H Yellow".
                activeScorecardViewHolder.MarkerHoleNo.Text = $"{(scorecard.NineHole ? 9 : 18)}H" + " " + scorecard.Club.Course.Marker.MarkerName;
            }
            else if (viewType == ViewType.FooterItem)
            {
                var footerHolder = (FooterViewHolder)holder;
                // With no check-in record, both flags count as false.
                var canCheckIn = _checkInRecord?.CanCreateScorecard ?? false;
                // The button reads check-in when a scorecard can be created, otherwise pay-now
                // when app green fee payment is enabled; a null text hides the button.
                string actionText = canCheckIn ? context.GetString(Resource.String.ScoreCard_Button_CheckIn) : _checkInRecord?.AppGreenFeePaymentEnabled ?? false ? context.GetString(Resource.String.select_club_GreenFeePayNow) : null;
                var prompt = _checkInRecord?.Prompt;
                if (canCheckIn)
                {
                    // A blank prompt is replaced by the default check-in label only when check-in
                    // is possible.
                    prompt = string.IsNullOrWhiteSpace(prompt) ? context.GetString(Resource.String.ScoreCard_CheckIn_Label) : prompt;
                }

                footerHolder.SetFooterDetail(prompt, actionText);
            }
        }

        /// <summary>
        /// These ids are the view types handed to RecyclerView, which pools holders by type, so
        /// every type GetItemViewType returns needs a matching branch in OnCreateViewHolder.
        /// </summary>
        private static class ViewType
        {
            public const int BookingItem = 0;
            public const int AutoBookingItem = 1;
            public const int HeaderItem = 2;
            public const int GreenFeeClubHeader = 3;
            public const int GreenFeeClubItem = 4;
            public const int GreenFeePaymentsHeader = 5;
            public const int GreenFeePaymentItem = 6;
            public const int ScorecardItem = 7;
            public const int PaddingItem = 8;
            public const int FooterItem = 9;
        }

        /// <summary>
        /// Inflates the layout for the view type and gives clickable holders OnItemClick; any type
        /// without its own branch, including PaddingItem, becomes a padding row.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);
            if (viewType == ViewType.AutoBookingItem)
            {
                return new AutoBookingViewHolder(
                    inflater.Inflate(Resource.Layout.item_auto_booking, parent, false),
                    OnItemClick);
            }

            if (viewType == ViewType.BookingItem)
            {
                return new BookingViewHolder(
                    inflater.Inflate(Resource.Layout.item_booking, parent, false),
                    OnItemClick);
            }

            if (viewType == ViewType.GreenFeeClubItem)
            {
                return new GreenFeeClubViewHolder(
                    inflater.Inflate(Resource.Layout.item_club, parent, false),
                    OnItemClick);
            }

            if (viewType == ViewType.GreenFeePaymentItem)
            {
                return new ClubGreenFeePaymentViewHolder(
                    inflater.Inflate(Resource.Layout.item_greenfee_payment, parent, false),
                    OnItemClick);
            }

            if (viewType == ViewType.ScorecardItem)
            {
                return new ActiveScorecardViewHolder(
                    inflater.Inflate(Resource.Layout.item_activeScorecard, parent, false),
                    OnItemClick);
            }

            // Header holders get no click handler, so taps on headers never reach OnItemClick.
            if (viewType == ViewType.HeaderItem)
            {
                return new HeaderViewHolder(
                    inflater.Inflate(Resource.Layout.item_section_header_two_line, parent, false));
            }

            if (viewType == ViewType.FooterItem)
            {
                // The footer gets its own handler, so its button never goes through OnItemClick's
                // section lookup.
                return new FooterViewHolder(
                    inflater.Inflate(Resource.Layout.item_section_footer_two_line, parent, false), OnActionButtonClicked);
            }

            return new PaddingViewHolder(
                inflater.Inflate(Resource.Layout.item_padding, parent, false));
        }

        /// <summary>
        /// Counts each non-empty collection as one section, with scorecards also counted when only
        /// a check-in record exists. For example, two bookings and one scorecard give 3: bookings
        /// at 0, scorecards at 1 and padding at 2.
        /// </summary>
        public override int SectionCount
        {
            get
            {
                int sectionCount = 0;

                var hasBooking = (_bookings?.Count ?? 0) != 0;
                if (hasBooking)
                {
                    sectionCount++;
                }

                var hasAutoBooking = (_autoBookings?.Count ?? 0) != 0;
                if (hasAutoBooking)
                {
                    sectionCount++;
                }

                var hasBookingSuggestions = (_bookingSuggestions?.Count ?? 0) != 0;
                if (hasBookingSuggestions)
                {
                    sectionCount++;
                }

                var hasGreenFeeClubs = (_greenFeeClubs?.Count ?? 0) != 0;
                if (hasGreenFeeClubs)
                {
                    sectionCount++;
                }

                var hasGreenFeePayments = (_greenFeePayments?.Count ?? 0) != 0;
                if (hasGreenFeePayments)
                {
                    sectionCount++;
                }

                var hasScorecards = (_scorecards?.Count ?? 0) != 0 || _checkInRecord != null;
                if (hasScorecards)
                {
                    sectionCount++;
                }

                // The padding section is added only when at least one real section exists, so with
                // no data the list is empty.
                return sectionCount == 0 ? 0 : sectionCount + 1;
            }
        }

        // The sections follow one another in this order: bookings, auto bookings, payments, today's prices,
        // suggestions, active scorecards; each is shown when it has items.
        private bool IsAutoBookingsSection(int section)
        {
            // The index equals the number of sections shown before it: 1 when bookings exist, else
            // 0.
            return (_autoBookings?.Count ?? 0) != 0 && section == CountShown(_bookings?.Count);
        }

        /// <summary>
        /// Bookings come first, so they can only ever be section 0.
        /// </summary>
        private bool IsBookingsSection(int section)
        {
            if (section == 0)
            {
                return (_bookings?.Count ?? 0) != 0;
            }

            return false;
        }

        private bool IsGreenFeeClubSection(int section)
        {
            // For example, bookings and payments present with no auto bookings put payments at 1
            // and today's prices at 2.
            return (_greenFeeClubs?.Count ?? 0) != 0
                && section == CountShown(_bookings?.Count, _autoBookings?.Count, _greenFeePayments?.Count);
        }

        private bool IsPaymentsSection(int section)
        {
            return (_greenFeePayments?.Count ?? 0) != 0 && section == CountShown(_bookings?.Count, _autoBookings?.Count);
        }

        private bool IsScorecardsSection(int section)
        {
            // Scorecards are the last real section, just before the padding section at
            // SectionCount - 1.
            return ((_scorecards?.Count ?? 0) != 0 || _checkInRecord != null) && section == SectionCount - 2;
        }

        /// <summary>
        /// Counts the arguments that are neither null nor zero; for example (3, null, 0) gives 1.
        /// </summary>
        private static int CountShown(params int?[] counts)
        {
            return counts.Count(count => (count ?? 0) != 0);
        }

        /// <summary>
        /// Receives the holder's adapter position at tap time, maps it to section and row, and
        /// raises the event for that section with the header row subtracted.
        /// </summary>
        private void OnItemClick(int position)
        {
            // RecyclerView reports -1 (NO_POSITION) when the holder is not currently bound to a
            // position.
            if (position < 0)
            {
                return;
            }

            var (positionInSection, section) = GetPositionInSection(position);
            // No branch covers the suggestions section, so taps on suggestion rows raise no event.
            if (IsBookingsSection(section))
            {
                BookingItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            }
            else if (IsAutoBookingsSection(section))
            {
                AutoBookingItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            }
            else if (IsGreenFeeClubSection(section))
            {
                GreenFeeClubItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
            }
            else if (IsPaymentsSection(section))
            {
                ViewGreenFeePaymentItemsClicked?.Invoke(this, new ViewPaymentsClickedEventArgs());
            }
            else if (IsScorecardsSection(section))
            {
                // The footer row has its own button handler, so a row reaching here is a scorecard
                // row after the header.
                var scorecard = _scorecards[positionInSection - 1];
                ActiveScorecardItemClicked?.Invoke(this, new ActiveScorecardItemClickedEventArgs { Scorecard = scorecard });
            }
        }

        private void OnActionButtonClicked()
        {
            ActionButtonClicked?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Replaces every collection together; the optional ones default to null, which hides their
        /// sections, and the full NotifyDataSetChanged is needed because section indices can shift.
        /// </summary>
        public void SetData(
            IList<Booking> bookings,
            IList<AutoBooking> autoBookings,
            IList<IBookingSuggestion> bookingSuggestions,
            IList<FeePaymentReceipt> greenFeePayments = null,
            IList<ClubAvailability> greenFeeClubs = null,
            IList<Scorecard> scorecards = null,
            CheckInAtClub checkInRecord = null)
        {
            _autoBookings = autoBookings;
            _bookings = bookings;
            _bookingSuggestions = bookingSuggestions;
            _greenFeePayments = greenFeePayments;
            _greenFeeClubs = greenFeeClubs;
            _scorecards = scorecards;
            _checkInRecord = checkInRecord;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The location is stored even when no clubs are shown, so a later SetData uses it when
        /// binding the header.
        /// </summary>
        public void SetLocation(string location)
        {
            _location = location;
            if ((_greenFeeClubs?.Count ?? 0) != 0)
            {
                // Rebinds only the today's-prices header, found with the same CountShown arguments
                // IsGreenFeeClubSection uses, so the new location shows without a full refresh.
                NotifyItemChanged(GetGlobalPosition(CountShown(_bookings?.Count, _autoBookings?.Count, _greenFeePayments?.Count), 0));
            }
        }

        /// <summary>
        /// Converts a flat position to a section row and reports it as a club index with the header
        /// row removed.
        /// </summary>
        private void OnGreenFeeClubItemClick(int position)
        {
            var (positionInSection, _) = GetPositionInSection(position);
            GreenFeeClubItemClicked?.Invoke(this, new ItemClickedEventArgs(positionInSection - 1));
        }

        private void OnViewGreenFeePaymentItemsClick(int position)
        {
            ViewGreenFeePaymentItemsClicked?.Invoke(this, new ViewPaymentsClickedEventArgs());
        }

        /// <summary>
        /// Row holder for auto bookings and auto booking suggestions; its views are looked up once
        /// and then rebound as the holder is recycled.
        /// </summary>
        private class AutoBookingViewHolder : RecyclerView.ViewHolder
        {
            public AutoBookingViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                // AdapterPosition is read when the tap happens, so the handler gets the row's
                // current position rather than the one it had when bound.
                itemView.Click += (sender, e) => handler(AdapterPosition);
                ClubText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_club);
                DateText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_date);
                PlayersText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_players);
                TimeText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_time);
            }

            public TextView ClubText { get; }

            public TextView DateText { get; }

            public TextView PlayersText { get; }

            public TextView TimeText { get; }
        }

        private class BookingViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Shares its view ids with the auto booking layout but has no time line.
            /// </summary>
            public BookingViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                ClubText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_club);
                DateText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_date);
                PlayersText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_players);
            }

            public TextView ClubText { get; }

            public TextView DateText { get; }

            public TextView PlayersText { get; }
        }

        private class PaddingViewHolder : RecyclerView.ViewHolder
        {
            public PaddingViewHolder(View itemView) : base(itemView)
            {
            }
        }

        private class GreenFeeClubViewHolder : RecyclerView.ViewHolder
        {
            public GreenFeeClubViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                PayNowImage = itemView.FindViewById<ImageView>(Resource.Id.imageview_clubitem_PayNow);
                // The pay-now icon is set once when the holder is created, not on each bind.
                PayNowImage.SetImageResource(Resource.Drawable.tint_gf_paynow_menu);
                PlayNowText = itemView.FindViewById<TextView>(Resource.Id.textview_clubitem_play_now);
                DistanceText = itemView.FindViewById<TextView>(Resource.Id.textview_clubitem_club_distance);
                ClubText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_club);
                HolesText = itemView.FindViewById<TextView>(Resource.Id.textview_clubitem_number);
                PriceText = itemView.FindViewById<TextView>(Resource.Id.textview_clubitem_price);
            }

            public ImageView PayNowImage { get; }

            public TextView ClubText { get; }

            public TextView PlayNowText { get; }

            public TextView DistanceText { get; }

            public TextView HolesText { get; }

            public TextView PriceText { get; }
        }

        private class ClubGreenFeePaymentViewHolder : RecyclerView.ViewHolder
        {
            public ClubGreenFeePaymentViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                Title = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_club);
                Icon = itemView.FindViewById<ImageView>(Resource.Id.imageview_clubitem_PayNow);
                // The payment row reuses the club title and icon ids, swapping in the payment
                // icon.
                Icon.SetImageResource(Resource.Drawable.tint_payment_menu);
            }

            public TextView Title { get; }

            public ImageView Icon { get; }
        }

        private class ActiveScorecardViewHolder : RecyclerView.ViewHolder
        {
            public ActiveScorecardViewHolder(View itemView, Action<int> handler) : base(itemView)
            {
                itemView.Click += (sender, e) => handler(AdapterPosition);
                CardNo = itemView.FindViewById<TextView>(Resource.Id.textview_scorecard_item_card_no);
                ClubText = itemView.FindViewById<TextView>(Resource.Id.textview_booking_item_club);
                MarkerHoleNo = itemView.FindViewById<TextView>(Resource.Id.textview_scorecard_marker_holeno);
            }

            public TextView CardNo { get; }

            public TextView ClubText { get; }

            public TextView MarkerHoleNo { get; }
        }

        /// <summary>
        /// Footer holder whose button always calls the handler passed in; the adapter hides the
        /// button when there is nothing to do.
        /// </summary>
        private class FooterViewHolder : RecyclerView.ViewHolder
        {
            public FooterViewHolder(View itemView, Action handler) : base(itemView)
            {
                FooterText = itemView.FindViewById<TextView>(Resource.Id.tvSectionFooterDetail);
                ActionButton = itemView.FindViewById<Button>(Resource.Id.btnAction);
                ActionButton.Click += (s, e) => handler();
            }

            public TextView FooterText { get; }

            public Button ActionButton { get; }

            /// <summary>
            /// Sets the prompt text and shows the button only when an action label is supplied.
            /// </summary>
            public void SetFooterDetail(string prompt, string actionText)
            {
                FooterText.Text = prompt;

                // Null or empty text hides the button with Gone, so it also takes no layout space.
                if (string.IsNullOrEmpty(actionText))
                {
                    ActionButton.Visibility = ViewStates.Gone;
                }
                else
                {
                    ActionButton.Text = actionText;
                    ActionButton.Visibility = ViewStates.Visible;
                }
            }
        }

    }
}
