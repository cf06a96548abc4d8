/*
 * Runs the scorecard jobs on a device and checks the results on the server through the same
 * member's API session. CheckIn signs member 1001 in, checks them in at club 101 and returns the
 * scorecard service that every test uses. StartRound creates a White-tee card and saves its setup
 * with a start tee. RoundSetup and ScoreEntry open the app's screens with a card serialised into
 * the intent. Tests mix device steps with server reads and writes, to see both what the app saved
 * and how it reacts to changes made elsewhere.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Hosting;
using Newtonsoft.Json;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using SolsaVia.Tests.Api;
using Xunit;
using static System.Threading.CancellationToken;

namespace SolsaVia.Tests.App
{
    // The scorecard jobs through the app's screens on the device, against the API server: member 1001 is checked in at Riverbend.
    [Collection(DeviceCollection.Name)]
    public class ScorecardTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public ScorecardTests(ApiFixture api) => _api = api;

        private async Task<RestScorecardService> CheckIn()
        {
            Session session = await _api.SignIn("1001");
            // The check-in must succeed before any scorecard call, and the assertion stops the
            // test here if it does not.
            Assert.True(await session.Service<RestRegistrationService>().CheckIn(new VisitorCheckIn { ClubId = 101, Name = "Anna Fairway", EmailAddress = "anna.fairway@example.com", Purpose = "PLAYING_GOLF" }, None));
            return session.Service<RestScorecardService>();
        }

        /// <summary>
        /// Each call signs in a new device, which the caller must dispose.
        /// </summary>
        private Device SignIn() => _api.SignInOnDevice("1001");

        // A round of the White tees started on the server from the given tee.
        private static async Task<SolsaVia.Core.Entities.Scorecards.Scorecard> StartRound(RestScorecardService cards, int startTeeId)
        {
            // Single fails unless the server offers exactly one marker named White.
            var marker = (await cards.GetMarkers(None)).Markers.Single(m => m.Name == "White");
            var card = await cards.GetPlayerScorecard((await cards.CreateCard(marker.CourseId, new int[0], marker.MarkerId, None)).ScoreCardId, None);
            card.StartTeeId = startTeeId;
            // Returns the card as saved by the server, so callers work with the stored start tee.
            return await cards.SaveRoundSetup(card, false, None);
        }

        /// <summary>
        /// Serialises the card into the intent. The edit-mode flag decides whether the screen
        /// offers save and restart.
        /// </summary>
        private static string RoundSetup(Device device, SolsaVia.Core.Entities.Scorecards.Scorecard card, bool editMode) => device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(RoundSetupFragment).FullName)
            .PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(card)).PutExtra("solsavia.scorecard.isEditMode", editMode));

        [Fact]
        public async Task RoundSetupKeepsTheStartTeeAndRestartsOnlyWhenAsked()
        {
            var cards = await CheckIn();
            var card = await StartRound(cards, 10);
            // A first-hole score is saved so the later ordinary save can be shown to keep it.
            card.Entries[0].Holes[0].HoleScore = 4;
            await cards.SaveScorecard(card, None);
            using var device = SignIn();
            Assert.Contains("startingHoleSpinner (Spinner) \"Hole 10\"", RoundSetup(device, card, true));

            // A guest added here (only the partner rows can be swiped away) while three partners join the card elsewhere: the save and restart is refused.
            device.Run("item roundSetupRecyclerView 3");
            device.Run("item playerRecyclerView 1");
            device.Run("type firstNameText Gus");
            device.Run("type lastNameText Guest");
            device.Run("type handicapText 20.5");
            device.Run("tap OK");
            Assert.Contains("row 0 cannot be swiped", device.Run("swipe roundSetupRecyclerView 0"));
            Assert.Contains("row 1 cannot be swiped", device.Run("swipe roundSetupRecyclerView 1"));
            Assert.Contains("row 2 cannot be swiped", device.Run("swipe roundSetupRecyclerView 2"));
            // The card is reloaded before adding entries, so the server save builds on the current
            // stored state.
            card = await cards.GetPlayerScorecard(card.Id, None);
            foreach (var name in new[] { "Ann", "Bob", "Cy" })
                card.Entries.Add(new SolsaVia.Core.Entities.Scorecards.Scorecard.ScoreEntryRec { PlayerName = name, IsGuest = true, Gender = "M", HandicapIndex = 10 });
            await cards.SaveRoundSetup(card, false, None);
            // After the three extra entries are saved on the server, tapping save and restart
            // leaves the button on screen, so the screen does not move on.
            Assert.Contains("saveAndRestartButton", device.Run("tap saveAndRestartButton"));

            // Two of them leave again: the ordinary save keeps the scores and the start tee.
            card = await cards.GetPlayerScorecard(card.Id, None);
            // Entries marked with Delete are the ones SaveRoundSetup is asked to remove.
            foreach (var entry in card.Entries.Where(e => e.PlayerName == "Bob" || e.PlayerName == "Cy"))
                entry.Delete = true;
            await cards.SaveRoundSetup(card, false, None);
            // The ordinary save goes to score entry page 0. The server then still has the score 4,
            // start tee 10 and the guest added on the device.
            Assert.Contains("page 0 of 18", device.Run("tap saveButton"));
            var saved = await cards.GetPlayerScorecard(card.Id, None);
            Assert.Equal((ushort?)4, saved.Entries[0].Holes[0].HoleScore);
            Assert.Equal(10, saved.StartTeeId);
            Assert.Contains("Gus Guest", saved.Entries.Select(e => e.PlayerName));
        }

        [Fact]
        public async Task MemberCreatesAScorecardWithAMarker()
        {
            var cards = await CheckIn();
            using var device = SignIn();
            var screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(MemberScorecardDetailFragment).FullName));
            // The create button stays disabled until a marker is chosen.
            Assert.Contains("savefeed (Button) \"Create scorecard\" (disabled)", screen);

            device.Run("tap selectmarker");
            // The 9-hole option lists Yellow and not White, and the 18-hole option drops Yellow
            // again.
            screen = device.Run("tap holes9RadioButton");
            Assert.Contains("Yellow", screen);
            Assert.DoesNotContain("White", screen);
            screen = device.Run("tap holes18RadioButton");
            Assert.DoesNotContain("Yellow", screen);
            Assert.Contains("selectmarker (TextView) \"White\"", device.Run("item clubRecyclerView 1"));

            Assert.StartsWith("== MainActivity", device.Run("tap savefeed"));
            // Takes the last active card as the one just created by the device.
            var card = (await cards.GetActiveScorecards(None)).Last();
            Assert.Equal("White", card.Club.Course.Marker.MarkerName);
            // A newly created card has no entries.
            Assert.Empty(card.Entries);
        }

        [Fact]
        public async Task MemberSetsUpScoresReviewsAndSubmitsARound()
        {
            var cards = await CheckIn();
            var marker = (await cards.GetMarkers(None)).Markers.Single(m => m.Name == "White");
            var card = await cards.GetPlayerScorecard((await cards.CreateCard(marker.CourseId, new int[0], marker.MarkerId, None)).ScoreCardId, None);
            using var device = SignIn();

            // Round setup: the start tee, a friend, a guest, a removal undone and the side match.
            var screen = RoundSetup(device, card, false);
            Assert.Contains("startingHoleSpinner (Spinner) \"Hole 1\" of [Hole 1, Hole 10]", screen);
            // Spinner position 1 is Hole 10, which the server check below expects as StartTeeId.
            device.Run("select startingHoleSpinner 1");
            device.Run("item roundSetupRecyclerView 3");
            Assert.Contains("[0] Carla Birdie", device.Run("type searchField car"));
            // Clearing the search brings back the full list, where row 3 is Ben Putter.
            device.Run("type searchField ");
            device.Run("item playerRecyclerView 3");
            // Row 4 of the round setup opens the picker whose row 1 adds a guest by name and
            // handicap.
            device.Run("item roundSetupRecyclerView 4");
            device.Run("item playerRecyclerView 1");
            device.Run("type firstNameText Gus");
            device.Run("type lastNameText Guest");
            device.Run("type handicapText 20.5");
            screen = device.Run("tap OK");
            Assert.Contains("[3] Ben Putter | Playing handicap 19", screen);
            Assert.Contains("[4] Gus Guest | Playing handicap 22", screen);
            // Swiping a partner removes him and Undo puts him back in the same row.
            Assert.Contains("snackbar: Ben Putter removed", device.Run("swipe roundSetupRecyclerView 3"));
            Assert.Contains("[3] Ben Putter", device.Run("tap Undo"));
            device.Run("tap sideMatchSwitch");

            // Hole 1: plus and minus from the par, a typed score, a pick-up cleared again and the side match.
            screen = device.Run("tap saveButton");
            Assert.Contains("page 0 of 18", screen);
            // Exactly one "More" appears on the first score page.
            Assert.Equal(1, Regex.Matches(screen, "More").Count);
            // The shown totals put this hole at par 4: a score of 4 is E, 6 is +2 and 3 is -1. The
            // first plus gives 4, minus then gives 3, and typing 6 replaces it.
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | 4 | + | … | 3 | E after 1 holes, (3 points)", device.Run("item score_entry_page_recycler_view 0 plusButton"));
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | 3 |", device.Run("item score_entry_page_recycler_view 0 minusButton"));
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | 6 | + | … | 1 | +2 after 1 holes, (1 pt)", device.Run("type score 6"));
            Assert.Contains("Ben Putter | PH 19 | 1 stroke | − | 3 | + | … | 4 | -1 after 1 holes", device.Run("item score_entry_page_recycler_view 2 minusButton"));
            device.Run("item score_entry_page_recycler_view 3 holeOptionsButton");
            // A pick-up shows 0 and moves the guest to +3. Clear score then leaves the score
            // empty.
            Assert.Contains("Gus Guest | PH 22 | 1 stroke | − | 0 | + | … | 0 | +3 after 1 holes", device.Run("tap Pick up"));
            device.Run("item score_entry_page_recycler_view 3 holeOptionsButton");
            Assert.Contains("Gus Guest | PH 22 | 1 stroke | − | + | … {minusButton}", device.Run("tap Clear score"));
            // Row 4 is the side match, and choosing Won shows 1 up.
            Assert.Contains("[x] [ ] [ ] Won | Lost | Halved | 1 up", device.Run("item score_entry_page_recycler_view 4 matchWon"));

            // Leaving the page saves the card; the review goes back to a hole.
            Assert.Contains("page 1 of 18", device.Run("tap next_button"));
            var saved = await cards.GetPlayerScorecard(card.Id, None);
            Assert.Equal((ushort?)6, saved.Entries[0].Holes[0].HoleScore);
            Assert.Equal(new[] { "Anna Fairway", "Ben Putter", "Gus Guest" }, saved.Entries.Select(e => e.PlayerName));
            Assert.Equal(10, saved.StartTeeId);
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | 6 |", device.Run("tap prev_button"));
            device.Run("menu More");
            screen = device.Run("tap View scorecard");
            Assert.Contains("[1] 1 | 4 | 7 | 6 (1), 3 (4), -", screen);
            Assert.Contains("Total | 72 | 6 (1), 3 (4), 0 (0)", screen);
            Assert.Contains("Side match: 1 up", screen);
            // Tapping hole row 3 in the review jumps to score page 2.
            Assert.Contains("page 2 of 18", device.Run("item holeRecyclerView 3"));

            // Round setup in edit mode: save and restart clears the scores.
            device.Run("menu More");
            Assert.Contains("saveAndRestartButton (Button) \"Save and restart\"", device.Run("tap Round setup"));
            // Save and restart returns to page 0, resets the side match to all square and clears
            // the stored score.
            screen = device.Run("tap saveAndRestartButton");
            Assert.Contains("page 0 of 18", screen);
            Assert.Contains("Halved | All square", screen);
            Assert.Null((await cards.GetPlayerScorecard(card.Id, None)).Entries[0].Holes[0].HoleScore);
            device.Run("menu More");
            device.Run("tap Exit scorecard");

            // A started round opens on score entry: the last hole, the review, the submission.
            card = await cards.GetPlayerScorecard(card.Id, None);
            // Scores the first 17 holes at par plus one and leaves hole 18 empty, so the round
            // counts as started but unfinished.
            foreach (var hole in card.Entries[0].Holes.Take(17))
                hole.HoleScore = (ushort)(hole.Par + 1);
            await cards.SaveScorecard(card, None);
            Assert.Contains("page 0 of 18", RoundSetup(device, card, false));
            device.Run("page scorecard_view 17");
            Assert.Contains("Total | 72 | 84 (", device.Run("tap score_entry_finish_round_button"));
            device.Run("tap submitScoresButton");
            device.Run("item recyclerView 1 ScoreSubmitView_SignaturePad");
            device.Run("type scoreAttesterDetail 1002");
            // Submitting with hole 18 empty is refused with a message naming that hole.
            Assert.Contains("Enter a score for hole 18.", device.Run("tap scoreSubmitButton"));
            device.Run("tap Close");
            device.Run("back");
            // Going back to the hole list and scoring hole 18 lets the second submission go
            // through.
            device.Run("item holeRecyclerView 18");
            device.Run("type score 5");
            device.Run("tap score_entry_finish_round_button");
            device.Run("tap submitScoresButton");
            device.Run("item recyclerView 1 ScoreSubmitView_SignaturePad");
            device.Run("type scoreAttesterDetail 1002");
            Assert.Contains("Your scores have been submitted.", device.Run("tap scoreSubmitButton"));
            screen = device.Run("tap Bookings");
            Assert.StartsWith("== MainActivity: Bookings", screen);
            // After going to Bookings, the dump shows no "opened:" line.
            Assert.DoesNotContain("opened:", screen);
            var submitted = await cards.GetPlayerScorecard(card.Id, None);
            // The server marks the card returned and stores the drawn signature.
            Assert.True(submitted.Returned);
            Assert.StartsWith("iVBOR", submitted.PlayerSignature);
        }

        /// <summary>
        /// The optional change is applied to the card before it is serialised for the activity, but
        /// after StartRound saved it. The change therefore exists only in the device's copy, not on
        /// the server. The caller owns the returned device and must dispose it.
        /// </summary>
        private async Task<(RestScorecardService, SolsaVia.Core.Entities.Scorecards.Scorecard, Device)> ScoreEntry(Action<SolsaVia.Core.Entities.Scorecards.Scorecard> change = null)
        {
            var cards = await CheckIn();
            var card = await StartRound(cards, 1);
            change?.Invoke(card);
            var device = SignIn();
            Assert.Contains("page 0 of 18", device.StartActivity(typeof(ScoreEntryViewPagerActivity), i => i.PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(card))));
            return (cards, card, device);
        }

        [Fact]
        public async Task PlayerUndoesAPickUpWithTheMinusButtonOrTheHoleOptions()
        {
            var (cards, card, device) = await ScoreEntry();
            using var _ = device;
            device.Run("item score_entry_page_recycler_view 0 holeOptionsButton");
            // A pick-up shows 0. The minus button clears it, and so does Undo pick up after a
            // second pick-up.
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | 0 |", device.Run("tap Pick up"));
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | + |", device.Run("item score_entry_page_recycler_view 0 minusButton"));
            device.Run("item score_entry_page_recycler_view 0 holeOptionsButton");
            device.Run("tap Pick up");
            device.Run("item score_entry_page_recycler_view 0 holeOptionsButton");
            Assert.Contains("Anna Fairway | PH 13 | 1 stroke | − | + |", device.Run("tap Undo pick up"));
            device.Run("tap next_button");
            // After leaving the page, the server's first-hole score is still empty.
            Assert.Null((await cards.GetPlayerScorecard(card.Id, None)).Entries[0].Holes[0].HoleScore);
        }

        [Fact]
        public async Task PlayerTurnsTheSideMatchOnWhenTheCardHasNoSideMatchSetting()
        {
            // Only the device's copy has no side match setting, so the More menu offers to turn it
            // on and that choice is saved to the server.
            var (cards, card, device) = await ScoreEntry(c => c.IsSideMatchOn = null);
            using var _ = device;
            device.Run("menu More");
            Assert.Contains("Won | Lost | Halved", device.Run("tap Turn side match on"));
            Assert.True((await cards.GetPlayerScorecard(card.Id, None)).IsSideMatchOn);
        }

        [Fact]
        public async Task AScoreThatCannotBeSavedIsReported()
        {
            // The device's copy carries Id 999999 instead of the created card's id. Saving on
            // leaving the page then reports the error snackbar.
            var (cards, card, device) = await ScoreEntry(c => c.Id = 999999);
            using var _ = device;
            device.Run("type score 5");
            Assert.Contains("snackbar: Error saving score", device.Run("tap next_button"));
        }
    }
}
