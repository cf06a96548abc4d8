/*
 * Unit tests for the scorecard entities and ScorecardUtils: Stableford points, score summaries and
 * their texts, adjusted gross caps, handicap text, eligibility for handicapping, playing partners,
 * the owner's fallback entry and ordinals. The three builders assemble a fresh in-memory card for
 * each test, so no state is shared between tests. A null hole score stands for an unplayed hole
 * and a score of 0 for a pick-up.
 */
using System.Collections.Generic;
using System.Linq;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Utils;
using Xunit;
using Hole = SolsaVia.Core.Entities.Scorecards.Scorecard.ScoreEntryRec.HoleScoreRec;

namespace SolsaVia.Tests.Core
{
    public class ScorecardTests
    {
        /// <summary>
        /// Defaults to a par 4 with no handicap stroke.
        /// </summary>
        private static Hole NewHole(int index, ushort? score, int par = 4, int strokes = 0) =>
            new Hole { HoleIndex = index, HoleScore = score, Par = par, StrokeAllocation = strokes };

        /// <summary>
        /// back9 goes onto the course marker, and the player name is what the owner's fallback
        /// entry shows.
        /// </summary>
        private static Scorecard NewCard(bool nineHole, bool back9, params Scorecard.ScoreEntryRec[] entries) => new Scorecard
        {
            NineHole = nineHole,
            Club = new Scorecard.ClubRec { Course = new Scorecard.ClubRec.CourseRec { Marker = new Scorecard.ClubRec.CourseRec.MarkerRec { IsBack9Course = back9 } } },
            Player = new Scorecard.PlayerRec { Name = "Owner" },
            Entries = entries.ToList()
        };

        /// <summary>
        /// id is the stage id that score summaries are looked up by; player number 0 is the owner.
        /// </summary>
        private static Scorecard.ScoreEntryRec Entry(int id, int playerNum, bool primary, params Hole[] holes) =>
            new Scorecard.ScoreEntryRec { ScoreEntryStageId = id, PlayerNum = playerNum, IsPrimary = primary, Holes = holes.ToList() };

        /// <summary>
        /// The rows expect 2 + par + strokes - score, floored at zero, and 0 for a pick-up: par 4
        /// with one stroke and a 3 gives 2 + 5 - 3 = 4, while a 9 on a par 4 gives -3 and is shown
        /// as 0.
        /// </summary>
        [Theory]
        [InlineData(4, 0, (ushort)4, 2)]  // par
        [InlineData(4, 1, (ushort)3, 4)]  // net eagle with a stroke
        [InlineData(4, 0, (ushort)6, 0)]  // double bogey
        [InlineData(4, 0, (ushort)9, 0)]  // never negative
        [InlineData(5, 0, (ushort)0, 0)]  // pick-up
        public void StablefordPointsFollowNetPar(int par, int strokes, ushort score, int points)
        {
            Assert.Equal(points, NewHole(1, score, par, strokes).GetStablefordPoints());
        }

        [Fact]
        public void ScoreSummaryTotalsPlayedHolesAndSideMatch()
        {
            // Hole 1 is a bogey worth 1 point; hole 2 is a birdie which, with its stroke, is 2
            // under a net par of 5, worth 4 points; hole 3 is unplayed. Over par, +1 and -1 give
            // 0, shown as E.
            var card = NewCard(false, false, Entry(7, 0, true, NewHole(1, 5), NewHole(2, 3, strokes: 1), NewHole(3, null)));
            // The expected overall match score of 1 equals the sum of these three hole results.
            card.SideMatchJSON = "{\"MatchScores\":[{\"HoleIndex\":1,\"Score\":1},{\"HoleIndex\":2,\"Score\":1},{\"HoleIndex\":3,\"Score\":-1}]}";

            var summary = card.GetScoreSummaryForPlayer(7);

            Assert.Equal(0, summary.TotalOverPar);
            Assert.Equal("E", summary.TotalOverParText);
            Assert.Equal(8, summary.TotalActualGross);
            Assert.Equal(5 + 3, summary.TotalAdjustedGross); // the scores as played, an unplayed hole counting none
            Assert.Equal(1 + 4, summary.TotalStablefordPoints);
            Assert.Equal("(5 points)", summary.TotalStablefordPointsText);
            Assert.Equal(2, summary.NumberOfHolesScored);
            // Hole 3 has no score, so the last entered hole is 2.
            Assert.Equal(2, summary.LastEnteredScoreAtHoleNo);
            Assert.Equal(1, summary.OverallMatchScore);
            Assert.Equal(1, card.GetOverallMatchScores());
            Assert.Equal(-1, ScorecardUtils.GetHoleMatchScore(card.GetSideMatch(), 3).Score);
            // A card with no side match JSON yields an empty list, not null.
            Assert.Empty(new Scorecard().GetSideMatch().MatchScores);
        }

        [Fact]
        public void ScoreSummaryTextsForOverParAndSinglePoint()
        {
            // Hole 2 is a pick-up on a par 3, counted as 5, two over par; with a single point the
            // text uses "pt".
            var card = NewCard(false, false, Entry(1, 0, true, NewHole(1, 5), NewHole(2, 0, par: 3)));

            var summary = card.GetScoreSummaryForPlayer(1);

            Assert.Equal(1 + 2, summary.TotalOverPar); // a pick-up counts the hole's maximum
            Assert.Equal("+3", summary.TotalOverParText);
            Assert.Equal(5 + 5, summary.TotalAdjustedGross);
            Assert.Equal("(1 pt)", summary.TotalStablefordPointsText);
        }

        [Fact]
        public void AdjustedGrossCapsPickUpsAndHighScoresAtNetDoubleBogey()
        {
            // Hole 2's pick-up is capped at net double bogey, 4 + 2 + 1 stroke = 7, and the 9 on
            // hole 3 at 4 + 2 = 6; unplayed hole 4 adds nothing.
            var card = NewCard(false, false, Entry(1, 0, true, NewHole(1, 5), NewHole(2, 0, strokes: 1), NewHole(3, 9), NewHole(4, null)));

            Assert.Equal(5 + 7 + 6, ScorecardUtils.GetTotalAdjustedGrossForPlayer(card, 1));
            // The trailing arguments limit the total to holes 2 and 3.
            Assert.Equal(7 + 6, ScorecardUtils.GetTotalAdjustedGrossForPlayer(card, 1, 2, 3));
        }

        [Fact]
        public void PlayingHandicapTextShowsPlusHandicaps()
        {
            Assert.Equal("12", ScorecardUtils.GetPlayingHandicapText(12));
            Assert.Equal("+2", ScorecardUtils.GetPlayingHandicapText(-2));
        }

        [Fact]
        public void EligibleForHandicappingNeedsEnoughHoles()
        {
            // Holes 1 to 10 are scored; ten of eighteen passes, and clearing hole 1 leaves nine,
            // which fails.
            var eighteen = Enumerable.Range(1, 18).Select(i => NewHole(i, i <= 10 ? (ushort?)4 : null)).ToArray();
            Assert.True(ScorecardUtils.ScorecardEligibleForHandicapping(NewCard(false, false, Entry(1, 0, true, eighteen))));
            eighteen[0].HoleScore = null;
            Assert.False(ScorecardUtils.ScorecardEligibleForHandicapping(NewCard(false, false, Entry(1, 0, true, eighteen))));

            // A nine-hole back-nine card with holes 10 to 18 scored; index 12 is hole 13, and
            // marking it as a pick-up lets it count again.
            var back9 = Enumerable.Range(1, 18).Select(i => NewHole(i, i >= 10 ? (ushort?)4 : null)).ToArray();
            Assert.True(ScorecardUtils.ScorecardEligibleForHandicapping(NewCard(true, true, Entry(1, 0, true, back9))));
            back9[12].HoleScore = null;
            Assert.False(ScorecardUtils.ScorecardEligibleForHandicapping(NewCard(true, true, Entry(1, 0, true, back9))));
            back9[12].IsPickup = true;
            Assert.True(ScorecardUtils.ScorecardEligibleForHandicapping(NewCard(true, true, Entry(1, 0, true, back9))));
            // A null card is not eligible.
            Assert.False(ScorecardUtils.ScorecardEligibleForHandicapping(null));
        }

        [Fact]
        public void PlayingPartnersAreAddedAndDeleted()
        {
            var card = NewCard(false, false, Entry(1, 0, true));
            card.ScorecardSettings = new Scorecard.SettingsRec { MaxPlayingPartners = 2 };
            Assert.False(card.HasPlayingPartners());
            Assert.Equal(2, card.GetMaxAllowedPartners());
            // A card without settings allows 3 partners.
            Assert.Equal(3, new Scorecard().GetMaxAllowedPartners());

            // The unsaved partner has stage id 0; the saved one has id 5.
            var unsaved = Entry(0, 1, false);
            var saved = Entry(5, 2, false);
            card.AddPlayingPartner(unsaved);
            card.AddPlayingPartner(saved);
            Assert.Equal(2, card.GetPlayingPartnersCount());
            Assert.Same(saved, card.GetEntryByPlayerNumber(2));
            Assert.Same(saved, card.GetPlayerByEntryId(5));

            // The unsaved entry is removed from the list outright, while the saved one is only
            // flagged for deletion, and lookups by player number then treat it as gone.
            card.DeletePlayingPartner(unsaved);
            card.DeletePlayingPartner(saved);
            Assert.DoesNotContain(unsaved, card.Entries);
            Assert.True(saved.Delete);
            Assert.False(card.PlayerExists(2));
            Assert.False(card.EntryIsEditable(2));
            Assert.Null(card.GetEntryByPlayerNumber(2));
            Assert.Equal(2, card.GetPlayerCount());
        }

        [Fact]
        public void OwnerEntryIsMadeUpWhenMissing()
        {
            // The card has no entries at all, so the owner's entry is made up from the card's
            // player, with a course handicap of 54.
            var card = NewCard(false, false);
            var entry = card.GetEntryByPlayerNumber(0);
            Assert.Equal("Owner", entry.PlayerName);
            Assert.Equal(54, entry.CourseHandicap);
        }

        [Theory]
        [InlineData(1, "1st")]
        [InlineData(2, "2nd")]
        [InlineData(3, "3rd")]
        [InlineData(11, "11th")]
        public void OrdinalsHaveTheirSuffix(int number, string text)
        {
            // Both the number and its string form get the suffix, 11 taking "th"; a non-numeric
            // string comes back unchanged.
            Assert.Equal(text, number.ToOrdinal());
            Assert.Equal(text, number.ToString().ToOrdinal());
            Assert.Equal("A", "A".ToOrdinal());
        }
    }
}
