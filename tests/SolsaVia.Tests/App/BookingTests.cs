/*
 * Drives the booking details screen on the device and checks both what it shows and what the API
 * server then holds. Each test opens the screen through Open, which puts the booking into the
 * activity intent as JSON, the same way the app starts it. It then works the player lists, payment
 * dialogs and buttons with text commands. Bookings are fetched or checked through a
 * RestTeeBookingService signed in as the same member. Payments succeed only after Billing.Approve
 * is called with the payment id shown on the payment page.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Hosting;
using Newtonsoft.Json;
using SolsaVia.Api;
using SolsaVia.Core.Entities;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using SolsaVia.Tests.Api;
using Xunit;
using static System.Threading.CancellationToken;

namespace SolsaVia.Tests.App
{
    // The booking details screen on the device, against the API server, started as the dashboard and the timeslots screen start it.
    [Collection(DeviceCollection.Name)]
    public class BookingTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public BookingTests(ApiFixture api) => _api = api;

        /// <summary>
        /// Returns the screen dump after the activity starts. The fragment is named by its full
        /// type name, and the booking travels whole as serialized JSON rather than as an id.
        /// </summary>
        private static string Open(Device device, Booking booking) => device.StartActivity(typeof(SecondaryActivity), i => i
            .PutExtra("ContentFragment", typeof(MemberBookingFragment).FullName).PutExtra("solsavia.booking", JsonConvert.SerializeObject(booking)));

        // Member 1001's booking at Riverbend that the server holds from its start.
        [Fact]
        public async Task MemberEditsABookingAndCancelsIt()
        {
            // The API client signs in as the same member as the device, so the test can check on
            // the server what the screen saved.
            var tee = (await _api.SignIn("1001")).Service<RestTeeBookingService>();
            // Called again after each change to reload the member's booking at club 101. It
            // returns null once the booking is cancelled, and it throws if the member holds more
            // than one booking there.
            async Task<Booking> Mine() => (await tee.GetBookingsAndSuggestionsAsync(null, null, None)).Bookings.SingleOrDefault(b => b.ClubId == 101);
            using var device = _api.SignInOnDevice("1001");

            var screen = Open(device, await Mine());
            Assert.Contains("\"Riverbend Golf Club\"", screen);
            Assert.Contains("\"12 River Road, Remuera, Auckland 1050, 0.0 km away\"", screen);
            Assert.Contains(", 10:00\"", screen);
            Assert.Contains("[1] Anna Fairway | 12.4 | 18 holes", screen);

            // Tapping an empty player slot opens the list of players to add; the later pick at row
            // 5 lands in that slot as [4].
            device.Run("item booking_playerRecycler 4");
            Assert.Contains("[4] Ben Putter | 18.1 | 18 holes", device.Run("item addBookingEntry_playerRecycler 5"));
            device.Run("item booking_playerRecycler 7");
            device.Run("type addBookingEntry_searchText dev");
            // A search that matches a player who cannot be added shows that row as disabled. The
            // first line of the row dump, with its marker stripped, holds that state.
            Assert.Equal("disabled", device.Run("item addBookingEntry_playerRecycler 0").Split('\n')[0].TrimStart('>', ' '));
            device.Run("type addBookingEntry_searchText carla");
            screen = device.Run("item addBookingEntry_playerRecycler 0");
            Assert.Contains("[7] Carla Birdie | 5.6 | 18 holes | $65.00", screen);
            Assert.Contains("booking_totalValueText (TextView) \"$65.00\"", screen);
            // A swipe removes the player but offers Undo, and Undo puts Carla back in slot 7.
            Assert.Contains("snackbar: Carla Birdie removed [Undo]", device.Run("swipe booking_playerRecycler 7"));
            Assert.Contains("[7] Carla Birdie", device.Run("tap Undo"));

            // Carla's $65 fee makes saving ask for payment. The saved card and then a new payment
            // method are both declined, and the booking stays unchanged.
            Assert.Contains("A FAIRWAY | Visa **** **** **** 4242", device.Run("tap booking_saveButton"));
            Assert.Contains("The payment was declined.", device.Run("tap A FAIRWAY"));
            device.Run("tap OK");
            device.Run("tap booking_saveButton");
            Assert.StartsWith("== NewPaymentMethodActivity", device.Run("tap Other"));
            Assert.Contains("The payment was declined.", device.Run("tap Pay"));
            device.Run("tap OK");

            // With Carla removed again, saving needs no payment and goes straight back to the
            // dashboard.
            device.Run("swipe booking_playerRecycler 7");
            screen = device.Run("tap booking_saveButton");
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("snackbar: Booking updated", screen);
            // The server now holds only the original player and the one added without a fee.
            Assert.Equal(new[] { "Anna Fairway", "Ben Putter" }, (await Mine()).Entries.Select(e => e.PlayerName));

            Open(device, await Mine());
            Assert.Contains("Do you want to cancel this booking?", device.Run("tap booking_cancelButton"));
            Assert.StartsWith("== MainActivity", device.Run("tap positive"));
            // After cancelling, Mine finds no booking at the club.
            Assert.Null(await Mine());
        }

        // Member 1002 keeps no card: a new booking goes straight to the payment page, and a later change pays only the difference.
        [Fact]
        public async Task HolesSetTheFeeThePaymentPageConfirmsAndAChangePaysTheDifference()
        {
            var tee = (await _api.SignIn("1002")).Service<RestTeeBookingService>();
            // Looks four days ahead, or five when the fourth day is a Monday, the day Riverbend is
            // closed according to the green fee tests. For example, on a Thursday the fourth day
            // is a Monday, so the next Tuesday is used.
            DateTime day = DateTime.Today.AddDays(DateTime.Today.AddDays(4).DayOfWeek == DayOfWeek.Monday ? 5 : 4);
            // First throws if the club has no timeslot at 12:00 local time that day.
            Timeslot slot = (await tee.FindTimeslotsAsync(101, null, day, null, None)).Timeslots.First(t => t.Time.ToLocalTime().Hour == 12);
            using var device = _api.SignInOnDevice("1002");

            // A booking built from the timeslot alone, with no id yet, is how a new booking opens.
            // The slot's existing entries appear as players.
            var booking = new Booking { ClubId = 101, TimeslotId = slot.Id, Date = slot.Time, IsNineHole = slot.IsNineHole, MaxPlayerCount = slot.MaxPlayerCount, Entries = slot.Entries };
            Assert.Contains("[1] Ben Putter | 18 holes", Open(device, booking));
            // Row 3 of the add list opens the form for a player who is not a member.
            device.Run("item booking_playerRecycler 4");
            device.Run("item addBookingEntry_playerRecycler 3");
            device.Run("type firstNameText Vic");
            device.Run("type lastNameText Visitor");
            // A handicap typed with a dot on a device whose numbers use a decimal comma.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                device.Run("type handicapText 5.4");
                // "5.4" typed with a dot still reads as 5.4 and is shown as "5,4", and the fee is
                // written with a comma too.
                Assert.Contains("[4] Vic Visitor | 5,4 | 18 holes | $65,00", device.Run("tap OK"));
            }
            finally
            {
                // Resets the culture even if the assertion fails, so later tests format numbers
                // the usual way.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // Switching to nine holes drops the total from $65 to $40.
            Assert.Contains("booking_totalValueText (TextView) \"$40.00\"", device.Run("tap booking_hole9Button"));

            var screen = device.Run("tap booking_saveButton");
            Assert.StartsWith("== NewPaymentMethodActivity", screen);
            // The payment id is taken from the "/payment/<id>" part of the page. Approving it
            // makes the following Pay succeed.
            Billing.Approve(Regex.Match(screen, "/payment/(\\w+)").Groups[1].Value);
            screen = device.Run("tap Pay");
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("snackbar: Booking confirmed", screen);

            // Reopens the booking just paid for, found on the server by its timeslot id.
            Open(device, (await tee.GetBookingsAndSuggestionsAsync(null, null, None)).Bookings.Single(b => b.TimeslotId == slot.Id));
            device.Run("item booking_playerRecycler 7");
            device.Run("item addBookingEntry_playerRecycler 3");
            screen = device.Run("tap OK");
            Assert.Contains("[7] Ad hoc player | 9 holes | $40.00", screen);
            Assert.Contains("booking_greenFeeValueText (TextView) \"$40.00\"", screen);
            // The total equals the new player's $40 alone; the fee paid earlier is not charged
            // again.
            Assert.Contains("booking_totalValueText (TextView) \"$40.00\"", screen);
        }

        // A member who refused the location allows it later, after adding a player on the way.
        [Fact]
        public async Task TheClubAddressLoadsWhenLocationIsAllowedLater()
        {
            var tee = (await _api.SignIn("1001")).Service<RestTeeBookingService>();
            var booking = (await tee.GetBookingsAndSuggestionsAsync(null, null, None)).Bookings.Single(b => b.ClubId == 101);
            // Starts the app without signing in, so that permissions can be denied before the
            // sign-in.
            using var device = _api.StartApp();
            device.SetSetting("permissions", "deny");
            device.Run("type userNameField 1001");
            device.Run("type passwordField golf1001");
            device.Run("tap loginButton");

            var screen = Open(device, booking);
            // With the location denied, the address is left empty instead of being shown without
            // the distance.
            Assert.Contains("booking_clubAddressText (TextView) \"\"", screen);
            device.Run("item booking_playerRecycler 4");
            device.Run("back");
            device.SetSetting("permissions", "grant");
            // Once the permission is granted and the player dialog is confirmed, the address loads
            // with its distance.
            Assert.Contains("\"12 River Road, Remuera, Auckland 1050, 0.0 km away\"", device.Run("tap OK"));
        }

        // A booking whose tee time the server no longer has: the screen says so instead of loading for ever.
        [Fact]
        public void ATeeTimeThatCannotBeLoadedIsReported()
        {
            using var device = _api.SignInOnDevice("1001");
            // Timeslot 10001 does not exist on the server, so loading the tee time fails and a
            // dialog reports it.
            var screen = Open(device, new Booking { ClubId = 101, TimeslotId = 10001, Date = DateTime.UtcNow.AddDays(3), MaxPlayerCount = 4 });
            Assert.Contains("-- dialog --\n  The course was not found.", screen);
        }
    }
}
