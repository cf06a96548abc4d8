/*
 * Each test gets REST services from a Session, either signed in through the fixture or anonymous,
 * and plays one scenario against the live server, checking what comes back. All tests in the class
 * share one server, so bookings, locks and check-ins stay in place across tests. The tests use
 * different members and days to keep their timeslots apart. Day, Slot, BookingOf and Member build
 * the requests the booking tests send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Security;
using SolsaVia.Services;
using SolsaVia.Services.Rest;
using Xunit;
using static System.Threading.CancellationToken;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.Tests.Api
{
    // The core's REST clients against the API server, one test per job.
    public class RestClientTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public RestClientTests(ApiFixture api) => _api = api;

        // The next day, at least `ahead` days on, on which Riverbend is open (it closes on Mondays).
        private static DateTime Day(int ahead)
        {
            // Example: if today plus two days is a Monday, Day(2) returns the Tuesday after it,
            // today plus three.
            DateTime day = DateTime.Today.AddDays(ahead);
            return day.DayOfWeek == DayOfWeek.Monday ? day.AddDays(1) : day;
        }

        /// <summary>
        /// Lists club 101's timeslots for the day and takes the first whose local time of day
        /// matches, so Slot(tee, day, 14, 20) picks 14:20; First throws if there is no such slot.
        /// </summary>
        private static async Task<Timeslot> Slot(RestTeeBookingService tee, DateTime day, int hour, int minute = 0) =>
            (await tee.FindTimeslotsAsync(101, null, day, null, None)).Timeslots.First(t => t.Time.ToLocalTime().TimeOfDay == new TimeSpan(hour, minute, 0));

        /// <summary>
        /// The slot's id, ticket id and time are copied, so a slot already booked carries its
        /// ticket and the save changes that booking.
        /// </summary>
        private static Booking BookingOf(Timeslot slot, params BookingEntry[] entries) =>
            new Booking { ClubId = 101, TimeslotId = slot.Id, TicketId = slot.TicketId, Date = slot.Time, Entries = entries.ToList() };

        /// <summary>
        /// An entry for a member by passport id, marked booked and editable.
        /// </summary>
        private static BookingEntry Member(int index, int passportId) => new BookingEntry { Index = index, PlayerId = passportId, Booked = true, IsEditable = true };

        [Fact]
        public async Task MemberSignsInSeesProfileRenewsAndSignsOut()
        {
            Session session = await _api.SignIn("1001");
            var users = session.Service<RestUserService>();

            UserProfile profile = await users.GetUserProfileAsync(None);
            Assert.Equal("Anna Fairway", profile.Name);
            Assert.Equal(Gender.Female, profile.Gender);
            Assert.Equal("Riverbend Golf Club", profile.Clubs.Single(c => c.IsHomeClub == true).Name);
            // Member number 1001 signs in as user id 5001, the passport id the booking tests use
            // for her.
            Assert.Equal("5001", session.User.UserId);

            string first = ((SolsaViaIdentity) session.User.Identity).AccessToken.RawData;
            // AutoLoginAsync renews the access token, so the raw token must differ from the one
            // issued at login.
            Assert.True(await session.AutoLoginAsync(None));
            string renewed = ((SolsaViaIdentity) session.User.Identity).AccessToken.RawData;
            Assert.NotEqual(first, renewed);

            await session.LogoutAsync();
            Assert.False(session.User.Identity.IsAuthenticated);
            // This is the SolsaVia.Services exception named in the using alias above, not the
            // System one; after logout both the old token and the service created before logout
            // are refused.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => session.Service<RestAuthenticationService>().RenewAccessTokenAsync(renewed, None));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => users.GetUserProfileAsync(None));
        }

        [Fact]
        public async Task WrongPasswordAndUnaffiliatedMemberAreRefused()
        {
            var session = new Session(_api.Config);
            Assert.Equal(LoginResult.InvalidCredentials, await session.LoginAsync("1001", "wrong", None));
            // The right password pattern still fails for 1005, and it gets Unaffiliated rather
            // than InvalidCredentials.
            Assert.Equal(LoginResult.Unaffiliated, await session.LoginAsync("1005", "golf1005", None));
        }

        [Fact]
        public async Task AnErrorWithoutABodyIsAServiceError()
        {
            // Adding a path to the host sends requests where the server has nothing to answer
            // with, so the error comes back without a body.
            var config = new Dictionary<string, string>(_api.Config) { ["ApiHost"] = _api.Config["ApiHost"] + "/elsewhere" };
            var tee = new Session(config).Service<RestTeeBookingService>();
            await Assert.ThrowsAsync<ServiceException>(() => tee.GetCoursesAsync(101, None));
        }

        [Fact]
        public async Task MemberBooksATeeTimeSeesItAndCancelsIt()
        {
            Session session = await _api.SignIn("1001");
            var tee = session.Service<RestTeeBookingService>();
            DateTime day = Day(2);

            Timeslot found = await Slot(tee, day, 12);
            Timeslot slot = await tee.GetTimeslotAsync(found.Id, null, None);
            // A TicketId of null shows the slot has no booking yet.
            Assert.Null(slot.TicketId);
            Booking booking = BookingOf(slot, Member(1, 5001));
            BookingFee fee = await tee.CalculateBookingFeeAsync(booking, None);
            // A member playing alone pays nothing.
            Assert.Equal(0f, fee.Entries.Single().Amount);

            BookingState state = await tee.SaveBookingAsync(booking, true, None);
            Assert.True(state.Confirmed, state.Message);
            Assert.False(state.IsPaymentRequired);

            // Only the first and third of the four values returned are used: the bookings and the
            // suggestions.
            var (bookings, _, suggestions, _) = await tee.GetBookingsAndSuggestionsAsync(null, null, None);
            Booking mine = bookings.Single(b => b.TimeslotId == slot.Id);
            Assert.Equal(state.TicketId, mine.TicketId);
            Assert.Equal("Anna Fairway", mine.Entries.Single().PlayerName);
            Assert.NotEmpty(suggestions);

            // A visitor added to the booking has a green fee to pay; the stored card is declined.
            slot = await tee.GetTimeslotAsync(slot.Id, null, None);
            booking = BookingOf(slot, slot.Entries.Append(new BookingEntry { Index = 2, PlayerFirstName = "Vic", PlayerLastName = "Visitor", Booked = true, IsEditable = true }).ToArray());
            // The fee total is the sum of amount times quantity over all entries; the member's
            // share is 0, so the 65 is the visitor's.
            Assert.Equal(65f, (await tee.CalculateBookingFeeAsync(booking, None)).Entries.Sum(e => e.Amount * e.Quantity));
            state = await tee.SaveBookingAsync(booking, true, None);
            Assert.True(state.IsPaymentRequired);
            Assert.Equal("A FAIRWAY", state.PaymentCard.Holder);
            // Saving again with the signature from the payment-required state attempts the charge
            // on the stored card.
            state = await tee.SaveBookingAsync(booking, null, state.Signature, None);
            Assert.False(state.Confirmed);

            // Cancelling is a save of the slot with every entry unbooked; the booking then no
            // longer appears in the list.
            foreach (BookingEntry entry in slot.Entries)
                entry.Booked = false;
            state = await tee.SaveBookingAsync(BookingOf(slot, slot.Entries.ToArray()), true, None);
            Assert.True(state.Confirmed, state.Message);
            Assert.DoesNotContain((await tee.GetBookingsAndSuggestionsAsync(null, null, None)).Bookings, b => b.TimeslotId == slot.Id);
        }

        [Fact]
        public async Task BookingRulesLockedSlotRestrictedPlayerAndFreeBookingLimit()
        {
            var ben = (await _api.SignIn("1002")).Service<RestTeeBookingService>();
            var carla = (await _api.SignIn("1003")).Service<RestTeeBookingService>();
            DateTime day = Day(3);

            Timeslot slot = await Slot(ben, day, 13);
            // Reading a timeslot locks it for the reader, so Carla is refused until Ben releases
            // his locks at club 101.
            await ben.GetTimeslotAsync(slot.Id, null, None);
            await Assert.ThrowsAsync<TimeslotLockException>(() => carla.GetTimeslotAsync(slot.Id, null, None));
            await ben.UnlockTimeslotsAsync(101, null, None);
            await carla.GetTimeslotAsync(slot.Id, null, None);
            // Carla releases the lock as well, or Ben's later saves on this slot would meet it.
            await carla.UnlockTimeslotsAsync(101, null, None);

            // Passport 5004 is not allowed on the booking, so the whole save is refused.
            await Assert.ThrowsAsync<PlayerNotAllowedException>(() => ben.SaveBookingAsync(BookingOf(slot, Member(1, 5002), Member(2, 5004)), true, None));

            // Books 14:00, 14:10 and 14:20, one slot for each i from 0 to 2.
            for (int i = 0; i < 3; i++)
                Assert.True((await ben.SaveBookingAsync(BookingOf(await Slot(ben, day, 14, 10 * i), Member(1, 5002)), true, None)).Confirmed);
            // A fourth booking, at the 13:00 slot, goes over Ben's limit.
            await Assert.ThrowsAsync<BookingLimitExceededException>(() => ben.SaveBookingAsync(BookingOf(slot, Member(1, 5002)), true, None));
        }

        [Fact]
        public async Task VisitorChecksInAndSeesTheCheckInStatus()
        {
            // No sign-in: visitor check-in works on an anonymous session.
            var session = new Session(_api.Config);
            var registration = session.Service<RestRegistrationService>();
            Assert.False((await registration.GetCheckInStatus(None)).IsCheckedIn);

            var visitor = new VisitorCheckIn { ClubId = 102, Name = "Vic Visitor", PhoneNumber = "021 555 0199", DeviceUniqueIndentifier = session.UniqueId };
            // Without a Purpose the server refuses the check-in and returns false rather than
            // throwing.
            Assert.False(await registration.CheckIn(visitor, None));
            visitor.Purpose = "VISITING_CLUB_FACILITIES";
            Assert.True(await registration.CheckIn(visitor, None));

            CheckInStatus status = await registration.GetCheckInStatus(None);
            Assert.True(status.IsCheckedIn);
            // Club 102's check-in status reports its location as Harbour Links.
            Assert.Equal("Harbour Links", status.Location);
            Assert.Equal("VISITING_CLUB_FACILITIES", status.Purpose);
        }

        [Fact]
        public async Task MemberChecksInKeepsAScorecardAndSubmitsIt()
        {
            Session session = await _api.SignIn("1002");
            var cards = session.Service<RestScorecardService>();
            // The check-in at club 101 must come first, since the returned check-in record is what
            // lets him create a scorecard.
            Assert.True(await session.Service<RestRegistrationService>().CheckIn(new VisitorCheckIn { ClubId = 101, Name = "Ben Putter", EmailAddress = "ben.putter@example.com", Purpose = "PLAYING_GOLF" }, None));
            var (_, checkIn) = await cards.GetActiveScorecardsAndCheckInRecord(None);
            Assert.Equal(101, checkIn.ClubId);
            Assert.True(checkIn.CanCreateScorecard);

            var marker = (await cards.GetMarkers(None)).Markers.Single(m => m.Name == "White");
            // An empty partner array creates a card for the signed-in player alone, on the White
            // marker's course.
            int id = (await cards.CreateCard(marker.CourseId, new int[0], marker.MarkerId, None)).ScoreCardId;
            var card = await cards.GetPlayerScorecard(id, None);
            Assert.Empty(card.Entries);
            Assert.Equal(3, card.ScorecardSettings.MaxPlayingPartners);

            card.Entries.Add(new SolsaVia.Core.Entities.Scorecards.Scorecard.ScoreEntryRec { MemberOrNonAffiliateId = 5001, PlayerName = "Anna Fairway", Gender = "Female", PlayerNum = 2 });
            // Saving the round setup fills in holes, here 18 for the primary entry, and keeps Anna
            // as the second entry.
            card = await cards.SaveRoundSetup(card, null, None);
            Assert.Equal(18, card.Entries.Single(e => e.IsPrimary).Holes.Count);
            Assert.Equal(2, card.Entries.Count);
            Assert.Contains(await cards.GetEligibleFriendsAsync(id, None), p => p.Name == "Anna Fairway" && p.IsFriendOfUser);

            foreach (var hole in card.Entries.SelectMany(e => e.Holes))
                hole.HoleScore = (ushort) (hole.Par + 1);
            Assert.NotNull(await cards.SaveScorecard(card, None));
            Assert.Equal((ushort?) 5, (await cards.GetPlayerScorecard(id, None)).Entries[0].Holes[0].HoleScore);

            // Submitting without a player signature is refused, and the reason mentions signing.
            var (success, reason) = await cards.SubmitScores(card, None);
            Assert.False(success);
            Assert.Contains("Sign", reason);
            card.PlayerSignature = Convert.ToBase64String(new byte[] { 137, 80, 78, 71 });
            Assert.True((await cards.SubmitScores(card, None)).Success);
            // A submitted card no longer appears among the active scorecards.
            Assert.DoesNotContain(await cards.GetActiveScorecards(None), c => c.Id == id);
        }
    }
}
