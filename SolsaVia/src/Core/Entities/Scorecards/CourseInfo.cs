/*
 * Describes a course for scoring: its id and name, the chosen marker, and the holes as a sequence.
 */
using System.Collections.Generic;

namespace SolsaVia.Core.Entities.Scorecards
{
    public class CourseInfo
    {
        public int CourseId { get; set; }

        public string CourseName { get; set; }

        public int MarkerId { get; set; }

        public string MarkerName { get; set; }

        public IEnumerable<HoleRec> Holes { get; set; }

        /// <summary>
        /// One hole's number, name, par, distance in meters, optional play time in minutes and
        /// image link.
        /// </summary>
        public class HoleRec
        {
            public int HoleNo { get; set; }

            public string Name { get; set; }

            public int Par { get; set; }

            public int DistanceToPinMeters { get; set; }

            public int? PlayTimeMinutes { get; set; }

            public string ImageUrl { get; set; }
        }
    }
}
