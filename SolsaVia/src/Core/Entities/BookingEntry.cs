/*
 * One player line of a Booking, with no logic: a booked flag with a fail-reason text, an optional
 * id, a list index, edit and name-allowed flags, and the player's id, names, email, phone, gender,
 * handicap text and nullable handicap index.
 */
namespace SolsaVia.Core.Entities
{
    public class BookingEntry
    {
        public bool Booked { get; set; }

        public string BookingFailReason { get; set; }

        public int? Id { get; set; }

        public int Index { get; set; }

        public bool IsEditable { get; set; }

        public bool? IsNineHole { get; set; }

        public bool IsPlayerNameAllowed { get; set; }

        public string PlayerEmail { get; set; }

        public string PlayerFirstName { get; set; }

        public Gender PlayerGender { get; set; }

        public string PlayerHandicapText { get; set; }

        public float? PlayerHandicapIndex { get; set; }

        public int PlayerId { get; set; }

        public string PlayerLastName { get; set; }

        public string PlayerName { get; set; }

        public string PlayerPhoneNumber { get; set; }
    }
}
