/*
 * Data for a club: id, name, nullable course id, coordinates, home-club and nine-hole flags, and
 * the HasTBP and HasUFP flags.
 */
namespace SolsaVia.Core.Entities
{
    public class Club
    {
        public int? CourseId { get; set; }

        public bool HasTBP { get; set; }

        public bool HasUFP { get; set; }

        public int Id { get; set; }

        public bool? IsHomeClub { get; set; }

        public bool? IsNineHole { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public string Name { get; set; }
    }
}
