/*
 * Checks how BookingAdapter splits the dashboard lists into sections, by reading the section
 * counts and item view types back as a string of letters. Each SetData call replaces every list,
 * and empty or null lists get no section. The location test registers an observer that records
 * only range-change notifications, so it sees exactly the rows SetLocation refreshes.
 */
using System.Collections.Generic;
using System.Linq;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using AndroidX.RecyclerView.Widget;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The sections of the bookings dashboard: each list that has items gets its own section, in a fixed order.
    public class BookingAdapterTests
    {
        // The item kinds of each section: Header, Booking, Auto booking, Payments, Green-fee club, Scorecard, Footer, padding.
        private static string Sections(BookingAdapter adapter)
        {
            // One entry per section, joined by spaces, so "HA HBA _" means three sections: a
            // header with one auto booking, a header with two suggestions, and a padding section.
            var sections = new List<string>();
            // Sections sit one after another in the flat adapter positions, so position starts at
            // 0 and moves past each section's items before the next one is read.
            for (int section = 0, position = 0; section < adapter.SectionCount; section++)
            {
                // The view type number indexes the letter string: type 2 gives 'H' and type 4
                // gives 'G'. A type of 10 or more would throw instead of giving a letter.
                var items = Enumerable.Range(position, adapter.GetItemCountInSection(section)).Select(i => "BAH?G?PS_F"[adapter.GetItemViewType(i)]);
                sections.Add(string.Concat(items));
                position += adapter.GetItemCountInSection(section);
            }
            return string.Join(" ", sections);
        }

        [Fact]
        public void EachListHasItsOwnSectionInOrder()
        {
            var adapter = new BookingAdapter();
            var suggestions = new List<IBookingSuggestion> { new BookingSuggestion(), new AutoBookingSuggestion() };

            // With no bookings and no payments, those sections are absent, so the auto bookings
            // come first.
            adapter.SetData(new List<Booking>(), new List<AutoBooking> { new AutoBooking() }, suggestions, new List<FeePaymentReceipt>());
            Assert.Equal("HA HBA _", Sections(adapter));

            adapter.SetData(new List<Booking> { new Booking() }, new List<AutoBooking> { new AutoBooking() }, suggestions,
                new List<FeePaymentReceipt> { new FeePaymentReceipt() }, new List<ClubAvailability> { new ClubAvailability(), new ClubAvailability() },
                new List<Scorecard> { new Scorecard() }, new CheckInAtClub());
            // The two ClubAvailability entries still give a single G row, and the check-in adds
            // the F row after the scorecard.
            Assert.Equal("HB HA HP HG HBA HSF _", Sections(adapter));

            // Null lists count as missing, like empty ones, but the check-in alone still brings a
            // header and footer section.
            adapter.SetData(new List<Booking> { new Booking() }, null, null, null, new List<ClubAvailability> { new ClubAvailability() }, null, new CheckInAtClub());
            Assert.Equal("HB HG HF _", Sections(adapter));
        }

        private class ChangedItems : RecyclerView.AdapterDataObserver
        {
            /// <summary>
            /// Each changed position, in the order the notifications arrive; a range of n items
            /// adds n entries.
            /// </summary>
            public readonly List<int> Positions = new List<int>();

            public override void OnItemRangeChanged(int positionStart, int itemCount) => Positions.AddRange(Enumerable.Range(positionStart, itemCount));
        }

        // The location is shown in the header of today's prices, wherever that section is.
        [Fact]
        public void ANewLocationRefreshesTheHeaderOfTodaysPrices()
        {
            var adapter = new BookingAdapter();
            var changed = new ChangedItems();
            adapter.RegisterAdapterDataObserver(changed);

            // One booking puts the "HB" section at positions 0 and 1, so today's prices section
            // starts with its header at position 2.
            adapter.SetData(new List<Booking> { new Booking() }, null, null, null, new List<ClubAvailability> { new ClubAvailability() });
            adapter.SetLocation("Auckland");
            // With no bookings, the prices section moves to the front and its header is at
            // position 0. The expected {2, 0} also shows that neither SetData call raised a
            // range-change notification.
            adapter.SetData(new List<Booking>(), null, null, null, new List<ClubAvailability> { new ClubAvailability() });
            adapter.SetLocation("Hamilton");
            Assert.Equal(new[] { 2, 0 }, changed.Positions);
        }
    }
}
