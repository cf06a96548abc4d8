/*
 * A scorecard as exchanged in JSON. It holds card details, the club with its course, marker and
 * time slot, the score entries with per-hole scores, the start tees, the player and playing
 * partner, signatures and settings. The nested record classes mirror the JSON nesting, so moving
 * or renaming one changes the shape that is read and written. Several members carry JsonProperty
 * names that differ from their C# names, so those names must stay the same when members are
 * renamed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities.Scorecards
{
    public class Scorecard
    {
        public int Id { get; set; }

        public int CardNo { get; set; }

        public bool NineHole { get; set; }

        public DateTime DatePlayed { get; set; }

        /// <summary>
        /// Read and written as PartnerScorecardId. It stays null when the JSON gives no id.
        /// </summary>
        [JsonProperty("PartnerScorecardId")]
        public int? PlayingPartnerScorecardId { get; set; }

        public int? StartTeeId { get; set; }

        public int? TimeSlotEntryId { get; set; }

        public decimal? PrintedCourseHandicap { get; set; }

        public decimal? PrintedHandicapIndex { get; set; }

        public bool? Returned { get; set; }

        public bool? IsSideMatchOn { get; set; }

        /// <summary>
        /// Keeps the match play data as raw JSON text under the name MatchPlayJSON. Nothing in this
        /// class parses it.
        /// </summary>
        [JsonProperty("MatchPlayJSON")]
        public string SideMatchJSON { get; set; }

        public ClubRec Club { get; set; }

        public IList<ScoreEntryRec> Entries { get; set; }

        public IList<Tee> StartTees { get; set; }

        public PlayerRec Player { get; set; }

        public PlayerRec PlayingPartner { get; set; }

        /// <summary>
        /// This is a public field, not a property. Json.NET still reads and writes public fields by
        /// default.
        /// </summary>
        public SettingsRec ScorecardSettings;

        public string PlayerSignature { get; set; }

        public string PlayingPartnerSignature { get; set; }

        /// <summary>
        /// Maps the JSON name PlayedWithMemberId.
        /// </summary>
        [JsonProperty("PlayedWithMemberId")]
        public int? PlayingPartnerMemberOrNonAffiliateId { get; set; }

        /// <summary>
        /// The club played, with its course, marker and optional time slot ids nested inside.
        /// </summary>
        public class ClubRec
        {
            public int ClubId { get; set; }

            public string ClubName { get; set; }

            public CourseRec Course { get; set; }

            public TimeSlotRec TimeSlot { get; set; }

            public class CourseRec
            {
                public int CourseId { get; set; }

                public string CourseName { get; set; }

                public MarkerRec Marker { get; set; }

                public class MarkerRec
                {
                    public int MarkerId { get; set; }

                    public string MarkerName { get; set; }

                    public string MarkerColor { get; set; }

                    public string MarkerColorTextColor { get; set; }

                    public bool? IsBack9Course { get; set; }
                }
            }

            public class TimeSlotRec
            {
                public int? TimeSlotId { get; set; }

                public int? TimeSlotEntryId { get; set; }
            }
        }

        /// <summary>
        /// One player's entry on the card. It holds the handicap, signature ids, match play text
        /// and the per-hole scores.
        /// </summary>
        public class ScoreEntryRec
        {
            public int ScoreEntryStageId { get; set; }

            public int ScorecardId { get; set; }

            public string PlayerName { get; set; }

            public int MemberOrNonAffiliateId { get; set; }

            public bool IsPrimary { get; set; }

            public int CourseHandicap { get; set; }

            public string CourseHandicapText { get; set; }

            public IList<HoleScoreRec> Holes { get; set; }

            public Guid? PlayerSignatureUID { get; set; }

            public Guid? MarkerSignatureUID { get; set; }

            public int? ScoreId { get; set; }

            public string MatchPlayJSON { get; set; }

            /// <summary>
            /// A JSON null is skipped on reading, and a null value is left out of the output on
            /// writing.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public decimal? HandicapIndex { get; set; }

            /// <summary>
            /// For this non-nullable bool, a JSON null is skipped on reading and leaves false,
            /// instead of failing to convert.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool IsGuest { get; set; }

            /// <summary>
            /// Gender is a plain string here, unlike the Gender enum used by ScorecardPlayer and
            /// UserProfile.
            /// </summary>
            public string Gender { get; set; }

            public int PlayerNum { get; set; }

            public bool Delete { get; set; }

            /// <summary>
            /// Per-hole data. HoleIndex and DistanceToPinMeters are non-nullable, so a JSON null
            /// for either fails to convert, while every other field can be null.
            /// </summary>
            public class HoleScoreRec
            {
                public int HoleIndex { get; set; }

                public int? HoleNo { get; set; }

                public string HoleName { get; set; }

                public string Alias { get; set; }

                /// <summary>
                /// A ushort holds scores from 0 to 65535. The value stays null when the JSON gives
                /// none.
                /// </summary>
                public ushort? HoleScore { get; set; }

                public bool? IsPickup { get; set; }

                public int? Par { get; set; }

                public int? StrokeAllocation { get; set; }

                public int? StrokeIndex { get; set; }

                public int? PlayTimeMinutes { get; set; }

                public int DistanceToPinMeters { get; set; }
            }
        }

        /// <summary>
        /// The JSON names StartTeeId and StartTee map to Id and TeeNo.
        /// </summary>
        public class Tee
        {
            [JsonProperty("StartTeeId")]
            public int Id { get; set; }

            [JsonProperty("StartTee")]
            public int TeeNo { get; set; }
        }

        /// <summary>
        /// Mixes properties with public fields (MemberOrNonAffiliateClubId, CentralMemberCode, DOB,
        /// Gender and Name). Json.NET handles both by default.
        /// </summary>
        public class PlayerRec
        {
            public int? MemberOrNonAffiliateId { get; set; }

            public int? MemberOrNonAffiliateClubId;

            public decimal? HandicapIndex { get; set; }

            public int? CourseHandicap { get; set; }

            public string CourseHandicapText { get; set; }

            public string CentralMemberCode;

            public DateTime? DOB;

            public string Gender;

            public int PlayerNum { get; set; }

            public bool IsGuest { get; set; }

            public string Name;

            public int? ScorecardId { get; set; }

            /// <summary>
            /// MarkerId is non-nullable, so Ignore only matters when reading: a JSON null leaves it
            /// at 0.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int MarkerId { get; set; }
        }

        /// <summary>
        /// Card-level settings: a message of the day and an optional limit on playing partners.
        /// </summary>
        public class SettingsRec
        {
            public string MessageOfTheDay { get; set; }

            public int? MaxPlayingPartners { get; set; }
        }
    }
}
