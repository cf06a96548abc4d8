/*
 * A player who can be added to a scorecard. It holds ids, whether the player is a friend, guest or
 * on the same tee time, the handicap values, gender and a delete flag.
 */
using Newtonsoft.Json;

namespace SolsaVia.Core.Entities.Scorecards
{
    public class ScorecardPlayer
    {
        public int? PassportId { get; set; }

        public int? ScorecardId { get; set; }

        public int? MemberOrNonAffiliateId { get; set; }

        public string Name { get; set; }

        public bool IsFriendOfUser { get; set; }

        public bool IsOnSameTeeTime { get; set; }

        public bool IsGuest { get; set; }

        /// <summary>
        /// The handicap comes three ways: CurrentHandicap as text, CourseHandicap as an int and
        /// HandicapIndex as an optional float.
        /// </summary>
        public string CurrentHandicap { get; set; }

        public int CourseHandicap { get; set; }

        public float? HandicapIndex { get; set; }

        public Gender Gender { get; set; }

        public bool Delete { get; set; }
    }
}
