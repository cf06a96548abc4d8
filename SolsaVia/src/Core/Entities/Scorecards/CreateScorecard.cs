/*
 * Carries a created scorecard's id together with an error message text.
 */
namespace SolsaVia.Core.Entities.Scorecards
{
    public class CreateScorecard
    {
        public int ScoreCardId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
