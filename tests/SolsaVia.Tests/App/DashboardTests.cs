/*
 * Checks the bookings dashboard on the device: its section order for a signed-in member, a price
 * row fed straight into its BookingAdapter, and a timeslot row clicked before it has a place in
 * any list.
 */
using System;
using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile;
using SolsaVia.TeeBooking.Mobile.UI.Adapters;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The bookings dashboard through the app's screens on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class DashboardTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public DashboardTests(ApiFixture api) => _api = api;

        [Fact]
        public void MemberSeesTheDashboardAndOpensABookingFromIt()
        {
            using var device = _api.SignInOnDevice("1001");
            var screen = device.Screen();
            // The order is fixed: the member's bookings, then auto bookings, then payments, each
            // with its header row.
            Assert.Matches(@"\[0\] My bookings\n  \[1\] Championship \| \w+ \d+ \w+, 10:00 \| 1 player\n  \[2\] Auto bookings\n  \[3\] Riverbend Golf Club \|.*\n  \[4\] My payments", screen);
            Assert.Matches(@"Today's prices near Auckland\n  \[\d+\] Riverbend Golf Club \|.*18 holes.*0\.0 km away", screen);
            Assert.Contains("Suggested bookings", screen);
            // Row 1, the member's booking, opens the booking details screen.
            Assert.Contains("booking_dateText (TextView) \"", device.Run("item bookingRecycler 1"));
        }

        [Fact]
        public void APriceWithABlankAnnotationIsShown()
        {
            using var device = _api.SignInOnDevice("1001");
            var activity = device.TopActivity;
            var club = new ClubAvailability { Club = new Club { Name = "Riverbend Golf Club" }, Holes = 18, Price = "$5", PriceAnnotation = "  " };
            // Adapter changes must run on the UI thread, so the new data is set there on the
            // adapter the screen already uses.
            activity.RunOnUiThread(() => ((BookingAdapter)activity.FindViewById<RecyclerView>(Resource.Id.bookingRecycler).GetAdapter())
                .SetData(new List<Booking>(), null, null, null, new List<ClubAvailability> { club }));
            // An annotation of only spaces does not hide the price; the row still ends with "$5 |
            // Play now".
            Assert.Matches(@"\[1\] Riverbend Golf Club \|.*18 holes.*\$5 \| Play now", device.Run("screen"));
        }

        // A row whose place in the list is not known yet, as while the list is replaced, opens nothing when tapped.
        [Fact]
        public void ATeeTimeTappedWhileTheListIsReplacedOpensNothing()
        {
            using var device = _api.SignInOnDevice("1001");
            // A separate adapter, never attached to the screen's list.
            var adapter = new TimeslotAdapter(true, DateTime.Today, new List<int> { 0 });
            var opened = 0;
            adapter.ItemClicked += (sender, e) => opened++;
            adapter.SetTimeslots(new List<Timeslot> { new Timeslot() });
            // The holder is created but never bound, so it has no adapter position. A click must
            // then be ignored rather than look up a timeslot.
            var row = adapter.OnCreateViewHolder(new RecyclerView(device.TopActivity), adapter.GetItemViewType(2));

            row.ItemView.PerformClick();
            Assert.Equal(0, opened);
        }
    }
}
