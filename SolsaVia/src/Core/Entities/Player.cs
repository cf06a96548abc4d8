/*
 * A player with id, names, gender, nullable handicap index, Club, and bookable and friend flags;
 * AutoBookingFragment reads its Id, Name, FirstName and LastName.
 */
namespace SolsaVia.Core.Entities
{
    public class Player
    {
        public Club Club { get; set; }

        public string FirstName { get; set; }

        public Gender Gender { get; set; }

        public float? HandicapIndex { get; set; }

        public int Id { get; set; }

        public bool IsBookable { get; set; }

        public bool IsFriend { get; set; }

        public string LastName { get; set; }

        public string Name { get; set; }
    }
}
