/*
 * One recorded round score as exchanged in JSON. It holds gross and adjusted totals, handicap
 * figures, ratings, flags, comments, and the course, holes and marker played. Several members are
 * renamed in JSON (ScoreId, TScore, PermalinkURL, UserCanAddComment, IsCombinedScore), so those
 * names must stay as written when members are renamed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class Score
    {
        /// <summary>
        /// This is a non-nullable int, so Ignore only matters when reading: a JSON null is skipped
        /// and the value stays 0 instead of failing to convert. On writing the value is never null
        /// and is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int ActualGross { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int AdjustedGross { get; set; }

        [JsonProperty("UserCanAddComment")]
        public bool AllowsComments { get; set; }

        public IList<Comment> Comments { get; set; }

        public Course Course { get; set; }

        public int CourseHandicapIndex { get; set; }

        public float CourseRating { get; set; }

        /// <summary>
        /// The same Ignore rule applies to the floats and bools below: a JSON null leaves 0 or
        /// false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public float HandicapDifferential { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public float HandicapIndex { get; set; }

        [JsonProperty("ScoreId", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool IsAdjustedGrossScore { get; set; }

        [JsonProperty("IsCombinedScore")]
        public bool IsCombined { get; set; }

        public bool IsCounter { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool IsCurrent { get; set; }

        /// <summary>
        /// Being nullable, a missing or null value stays null and is kept apart from false.
        /// </summary>
        public bool? IsNineHole { get; set; }

        [JsonProperty("TScore")]
        public bool IsTScore { get; set; }

        public IList<Hole> Holes { get; set; }

        public Marker Marker { get; set; }

        [JsonProperty("PermalinkURL")]
        public string Permalink { get; set; }

        /// <summary>
        /// PlayDate stays null when the JSON gives no date.
        /// </summary>
        public DateTime? PlayDate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public float ProjectedHandicapIndex { get; set; }

        public int SlopeRating { get; set; }
    }
}
