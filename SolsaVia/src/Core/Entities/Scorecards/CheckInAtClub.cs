/*
 * Result of a club check-in: an optional club id, a scorecard permission, a payment flag and a
 * prompt.
 */
namespace SolsaVia.Core.Entities.Scorecards
{
    public class CheckInAtClub
    {
        public int? ClubId { get; set; }

        public bool CanCreateScorecard { get; set; }

        public bool AppGreenFeePaymentEnabled { get; set; }

        public string Prompt { get; set; }
    }
}
