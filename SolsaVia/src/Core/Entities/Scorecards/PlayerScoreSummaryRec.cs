/*
 * A player's running score summary: entry id, last hole scored, hole count and totals.
 */
namespace SolsaVia.Core.Entities.Scorecards
{
    public class PlayerScoreSummaryRec
    {
        public int EntryId { get; set; }

        public int LastEnteredScoreAtHoleNo { get; set; }

        public int OverallMatchScore { get; set; }

        public int TotalActualGross { get; set; }

        public int TotalAdjustedGross { get; set; }

        public int TotalOverPar { get; set; }

        /// <summary>
        /// Over-par and Stableford totals come both as numbers and as ready-made text.
        /// </summary>
        public string TotalOverParText { get; set; }

        public int TotalStablefordPoints { get; set; }

        public string TotalStablefordPointsText { get; set; }

        public int NumberOfHolesScored { get; set; }
    }
}
