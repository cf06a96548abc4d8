/*
 * The markers available for scoring, with an error message text. Each marker record carries its
 * course, name, colour, ratings, par and the player's course handicap.
 */
using System.Collections.Generic;

namespace SolsaVia.Core.Entities.Scorecards
{
    public class GetMarkersResponse
    {
        public string ErrorMessage { get; set; }

        public IList<MarkerRec> Markers { get; set; }

        /// <summary>
        /// CourseRating is a float while SlopeRating and TotalPar are ints, matching the types used
        /// in Score.
        /// </summary>
        public class MarkerRec
        {
            public int CourseId { get; set; }

            public string CourseName { get; set; }

            public int MarkerId { get; set; }

            public string Name { get; set; }

            public string TextColor { get; set; }

            public float CourseRating { get; set; }

            public bool IsNineHole { get; set; }

            public string MarkerTag { get; set; }

            public int PlayerCourseHandicap { get; set; }

            /// <summary>
            /// These two flags are nullable, so a missing value stays null and is kept apart from
            /// false.
            /// </summary>
            public bool? IsDefaultMarker { get; set; }

            public bool? IsMarkerSelectionHidden { get; set; }

            public int SlopeRating { get; set; }

            public int TotalPar { get; set; }
        }
    }
}
