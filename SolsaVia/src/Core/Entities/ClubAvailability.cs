/*
 * Display data for one club: optional course, distance, price and price note as text, hole count,
 * and highlight, special and nine-hole flags.
 */
namespace SolsaVia.Core.Entities
{
    public class ClubAvailability
    {
        public Club Club { get; set; }

        public int? CourseId { get; set; }

        public string Distance { get; set; }

        public bool HighlightPrice { get; set; }

        public int Holes { get; set; }

        public bool? IsNineHole { get; set; }

        public bool? IsSpecial { get; set; }

        public string Price { get; set; }

        public string PriceAnnotation { get; set; }
    }
}
