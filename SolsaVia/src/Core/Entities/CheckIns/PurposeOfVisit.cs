/*
 * Pairs a visit-purpose key with display text and supplies the default choices.
 */
using SolsaVia.Core.Entities.CheckIns;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities.CheckIns
{
    public class PurposeOfVisit
    {
        public string Key { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Builds a new two-entry list on every call, so a caller can change the result without
        /// affecting the list other callers get.
        /// </summary>
        public static IList<PurposeOfVisit> GetDefaultOptions()
        {
            return new List<PurposeOfVisit>
            {
                new PurposeOfVisit { Key = "PLAYING_GOLF", Description = "I am playing golf" },
                new PurposeOfVisit { Key = "VISITING_CLUB_FACILITIES", Description = "I am just visiting the club facilities" },
            };
        }
    }
}
