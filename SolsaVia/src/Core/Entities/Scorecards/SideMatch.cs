/*
 * A side match's scores, with one score for each hole index.
 */
using System.Collections.Generic;

namespace SolsaVia.Core.Entities.Scorecards
{
    public class SideMatch
    {
        public IList<MatchScore> MatchScores { get; set; }

        public class MatchScore
        {
            public int HoleIndex { get; set; }

            public int Score { get; set; }
        }
    }
}
