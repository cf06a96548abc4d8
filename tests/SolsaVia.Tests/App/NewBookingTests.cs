/*
 * Drives the app on a device against the API server to test booking. OpenCalendar fetches the
 * server's booking dates for club 101 over the next 28 days, opens the new booking screen and
 * checks each calendar row's day number, weekday column and status mark against those dates. It
 * returns the rows so each test can tap a day by its row index. The first test books a tee time on
 * an available day while a second signed-in member locks one of its slots. The second saves, edits
 * and cancels an auto booking, reading the server after each step. The third books as a guest and
 * pays, with one payment declined and the next approved.
 */
using System;
using System.Collections.Generic;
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
    // The new booking and auto-booking jobs through the app's screens on the device, against the API server: member 1001
    // books at Riverbend, whose tee times open 14 days ahead and take auto bookings up to 28 days ahead.
    [Collection(DeviceCollection.Name)]
    public class NewBookingTests : IClassFixture<ApiFixture>
    {
        /// <summary>
        /// Maps each date status to the mark word the screen dump prints after a calendar day.
        /// Closed and no-timesheet days both print "disabled", so the calendar check cannot tell
        /// those two apart.
        /// </summary>
        private static readonly Dictionary<BookingDateStatus, string> Marks = new Dictionary<BookingDateStatus, string>
        {
            [BookingDateStatus.Available] = "colorprimary",
            [BookingDateStatus.AutoBookingAvailable] = "tabbed_layout_lockoutcoursecolour",
            [BookingDateStatus.ClosedOrFullyBooked] = "disabled",
            [BookingDateStatus.NoTimesheet] = "disabled",
        };

        private readonly ApiFixture _api;

        public NewBookingTests(ApiFixture api) => _api = api;

        // The new booking screen, after its calendar was checked against the server's dates: each of the four weeks
        // from today in its weekday's column, marked by its status.
        private async Task<(string Screen, List<(DateTime Date, int Row, BookingDateStatus Status)> Days)> OpenCalendar(Device device, RestTeeBookingService service)
        {
            // Asks for now through 27 days later, which together with today covers the 28 rows the
            // calendar must show. The second element of the returned tuple is not used.
            var (dates, _) = await service.GetBookingDatesAsync(101, null, DateTime.UtcNow, DateTime.UtcNow.AddDays(27), null, None);
            // Hosts NewBookingFragment inside SecondaryActivity through the ContentFragment extra.
            // The returned string is the screen's text dump, which every assertion below searches.
            var screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(NewBookingFragment).FullName));
            Assert.Contains("[0] [x] Riverbend Golf Club", screen);

            // Each match captures the row index, the day number and the mark word. The optional
            // "word number | " group lets rows that carry an extra label before the day number
            // match as well.
            var rows = Regex.Matches(screen, @"^  \[(\d+)\] (?:\w+ \d+ \| )?(\d+) \((\w+)\)", RegexOptions.Multiline).ToList();
            // FirstDayOfWeek is cast to its DayOfWeek number, where Sunday is 0, so it can be
            // subtracted from a date's DayOfWeek below.
            var firstDayOfWeek = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            var days = new List<(DateTime, int, BookingDateStatus)>();
            Assert.Equal(28, rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                var date = DateTime.Today.AddDays(i);
                // Single fails the test unless the server returns exactly one date whose local
                // date equals today plus i.
                var status = dates.Single(d => d.Date.ToLocalTime() == date).Status;
                var row = int.Parse(rows[i].Groups[1].Value);
                // Checks the day number, the column and the mark together. The column is the row
                // index modulo 7, so row indices run across a seven-column grid. For example, with
                // Monday (1) as the first day of the week and a Sunday (0) date, (0 - 1 + 7) % 7 =
                // 6, the last column.
                Assert.Equal(($"{date.Day}", ((int)date.DayOfWeek - firstDayOfWeek + 7) % 7, Marks[status]), (rows[i].Groups[2].Value, row % 7, rows[i].Groups[3].Value));
                days.Add((date, row, status));
            }

            return (screen, days);
        }

        [Fact]
        public async Task MemberBooksATeeTimeFromTheCalendar()
        {
            var service = (await _api.SignIn("1001")).Service<RestTeeBookingService>();
            var other = (await _api.SignIn("1002")).Service<RestTeeBookingService>();
            using var device = _api.SignInOnDevice("1001");
            var (screen, days) = await OpenCalendar(device, service);
            Assert.Contains("Tee times available", screen);
            // Skips today, so the day chosen is the first available one from tomorrow on.
            var day = days.First(d => d.Status == BookingDateStatus.Available && d.Date > DateTime.Today);

            // Tapping the day's calendar row opens that day's tee times. The assertions then check
            // the title, the date and the first slot's price line.
            screen = device.Run("item calendar " + day.Row);
            Assert.StartsWith("== SecondaryActivity: Riverbend Golf Club", screen);
            Assert.Contains(day.Date.ToString("dddd d MMMM"), screen);
            Assert.Contains("[2] 07:00 | 0 of 4 booked | $65.00 · Members only", screen);
            // Steps forward a day and then back again, so the later taps act on the chosen day.
            Assert.Contains(day.Date.AddDays(1).ToString("dddd d MMMM"), device.Run("tap nextDayButton"));
            Assert.Contains(day.Date.ToString("dddd d MMMM"), device.Run("tap previousDayButton"));
            // The friends filter leaves no tee times, and the all filter brings the rows back.
            Assert.Contains("noDataText (TextView) \"No tee times\"", device.Run("item timeslotRecyclerView 1 FriendsFilter"));
            Assert.Contains("[4] 07:20", device.Run("item timeslotRecyclerView 1 AllFilter"));

            // Another member holds 07:20 while booking it.
            var (slots, _) = await other.FindTimeslotsAsync(101, null, day.Date.ToUniversalTime(), null, None);
            // slots[2] is the slot the comment above calls 07:20. It is locked through member
            // 1002's session, so the device's member 1001 sees it as held.
            await other.LockTimeslotsAsync(new[] { slots[2].Id }, 101, null, null, None);
            // The refresh dump and the dump after tapping row 4 are joined, so the message passes
            // the check whichever of the two shows it.
            Assert.Contains("being booked by someone else", device.Run("refresh swipeRefreshLayout") + device.Run("item timeslotRecyclerView 4"));
            device.Run("tap OK");

            // Row 5 opens the booking form for 07:30, with the signed-in member already listed as
            // the first player.
            screen = device.Run("item timeslotRecyclerView 5");
            Assert.Contains("booking_dateText (TextView) \"" + day.Date.ToString("dddd d MMMM yyyy") + ", 07:30\"", screen);
            Assert.Contains("[1] Anna Fairway | 18 holes", screen);
            screen = device.Run("tap booking_saveButton");
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("snackbar: Booking confirmed", screen);

            var bookings = (await service.GetBookingsAndSuggestionsAsync(null, null, None)).Bookings;
            // Local midnight of the day plus 7.5 hours is 07:30. It is converted to UTC because
            // the booking dates read back from the server are compared in UTC.
            Assert.Contains(bookings, b => b.Date == day.Date.AddHours(7.5).ToUniversalTime() && b.Entries.Single().PlayerName == "Anna Fairway");
        }

        [Fact]
        public async Task MemberRequestsChangesAndCancelsAnAutoBooking()
        {
            var service = (await _api.SignIn("1001")).Service<RestTeeBookingService>();
            using var device = _api.SignInOnDevice("1001");
            var (_, days) = await OpenCalendar(device, service);
            // The first day whose status takes auto bookings rather than normal bookings.
            var day = days.First(d => d.Status == BookingDateStatus.AutoBookingAvailable);

            var screen = device.Run("item calendar " + day.Row);
            Assert.Contains("autoBooking_dateText (TextView) \"" + day.Date.ToString("dddd d MMMM") + "\"", screen);
            Assert.Contains("autoBooking_startSpinner (Spinner) \"08:00\"", screen);
            Assert.Contains("[1] Anna Fairway", screen);
            // Spinner position 10 is the end time that the check on the saved booking below
            // expects to be 11:00.
            device.Run("select autoBooking_endSpinner 10");
            device.Run("item autoBooking_playerRecycler 4");
            // Picker row 5 adds the second player, who then shows as row 4 of the auto booking's
            // player list.
            Assert.Contains("[4] Ben Putter", device.Run("item addBookingEntry_playerRecycler 5"));
            Assert.Contains("snackbar: Auto booking saved", device.Run("tap autoBooking_saveButton"));

            // Blocks on the server call with .Result and returns the auto booking starting on the
            // chosen local date, or null once none is left. It is called after each device step,
            // so it reads the server state at that point.
            AutoBooking Saved() => service.GetBookingsAndSuggestionsAsync(null, null, None).Result.AutoBookings.SingleOrDefault(a => a.StartDate.ToLocalTime().Date == day.Date);
            var saved = Saved();
            Assert.Equal((day.Date.AddHours(8), day.Date.AddHours(11), "Anna Fairway, Ben Putter"),
                (saved.StartDate.ToLocalTime(), saved.EndDate.ToLocalTime(), string.Join(", ", saved.Entries.Select(e => e.PlayerName))));

            // Only the Id is serialised into the extra. The next assertion therefore checks that
            // the screen still shows the saved end time of 11:00.
            string Open() => device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(AutoBookingFragment).FullName)
                .PutExtra("solsavia.autoBooking", JsonConvert.SerializeObject(new AutoBooking { Id = saved.Id })));
            Assert.Contains("autoBooking_endSpinner (Spinner) \"11:00\"", Open());
            // Start spinner position 2 is the start the next assertion expects to be 07:00.
            device.Run("select autoBooking_startSpinner 2");
            Assert.StartsWith("== MainActivity", device.Run("tap autoBooking_saveButton"));
            Assert.Equal(day.Date.AddHours(7), Saved().StartDate.ToLocalTime());

            Open();
            // Cancelling asks for confirmation, and only the positive button removes the auto
            // booking, which Saved then no longer finds.
            Assert.Contains("Do you want to cancel this auto booking?", device.Run("tap autoBooking_cancelButton"));
            Assert.StartsWith("== MainActivity", device.Run("tap positive"));
            Assert.Null(Saved());
        }

        [Fact]
        public void GuestBooksATeeTimeThroughThePaymentPage()
        {
            // Starts the app without signing in, then enters as a guest.
            using var device = _api.StartApp();
            Assert.StartsWith("== MainActivity", device.Run("tap guestButton"));
            // Picks tomorrow, or the day after if tomorrow is a Monday. Two consecutive days
            // cannot both be Mondays, so First always finds a day.
            var day = Enumerable.Range(1, 2).Select(d => DateTime.Today.AddDays(d)).First(d => d.DayOfWeek != DayOfWeek.Monday);
            // Opens the timeslots screen directly. The club is passed as JSON, the day as UTC
            // ticks, and the nine-hole flag is set, so the list starts filtered to 9-hole times.
            var screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(TimeslotsFragment).FullName)
                .PutExtra("solsavia.club", JsonConvert.SerializeObject(new Club { Id = 101, Name = "Riverbend Golf Club" }))
                .PutExtra("solsavia.date", day.ToUniversalTime().Ticks).PutExtra("solsavia.isNineHole", true));
            // The filter row shows which options are ticked. The assertion expects the 9 holes
            // option among the ticked ones, matching the isNineHole extra.
            Assert.Contains("[1] [ ] [ ] [ ] [x] [ ] [x] [x] [ ] 1 player | 2 players | 3 players | 4 players | Specials | Regular | 9 holes | 18 holes", screen);
            Assert.Contains("[2] 15:00 | 0 of 4 booked | $32.00 · special · 9 holes", screen);
            // Switching to 18 holes and tapping specials are joined, so the 14:00 special may show
            // in either dump.
            Assert.Contains("[2] 14:00 | 0 of 4 booked | $52.00 · special", device.Run("item timeslotRecyclerView 1 EighteenHolesFilter") + device.Run("item timeslotRecyclerView 1 SpecialFilter"));

            Assert.Contains("booking_dateText (TextView) \"" + day.ToString("dddd d MMMM yyyy") + ", 14:00\"", device.Run("item timeslotRecyclerView 2"));
            // Saving with no player is refused, and saving with an empty player row is refused
            // with a per-row error.
            Assert.Contains("Add at least one player to book this tee time.", device.Run("tap booking_saveButton"));
            device.Run("tap OK");
            device.Run("item booking_playerRecycler 1");
            device.Run("tap OK");
            Assert.Contains("[2] A player name is required.", device.Run("tap booking_saveButton"));
            // Swiping removes the invalid row before a named guest is added in its place.
            device.Run("swipe booking_playerRecycler 1");
            device.Run("item booking_playerRecycler 1");
            device.Run("type firstNameText Gina");
            device.Run("type lastNameText Green");
            // The total, $52.00, equals the price of the 14:00 slot listed above.
            Assert.Contains("booking_totalValueText (TextView) \"$52.00\"", device.Run("tap OK"));
            Assert.StartsWith("== NewPaymentMethodActivity", device.Run("tap booking_saveButton"));
            Assert.Contains("The payment was declined.", device.Run("tap Pay"));

            device.Run("tap OK");
            // Saving again opens a fresh payment screen. The id after "/payment/" in its dump is
            // passed to Billing.Approve before the next Pay, which then leads back to
            // MainActivity.
            Billing.Approve(Regex.Match(device.Run("tap booking_saveButton"), "/payment/(\\w+)").Groups[1].Value);
            screen = device.Run("tap Pay");
            Assert.StartsWith("== MainActivity: Clubs", screen);
            Assert.Contains("snackbar: Booking confirmed", screen);
        }
    }
}
