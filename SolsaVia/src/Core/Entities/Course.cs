/*
 * A course with its own id, its name and the id of its club.
 */
namespace SolsaVia.Core.Entities
{
    public class Course
    {
        public int ClubId { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
