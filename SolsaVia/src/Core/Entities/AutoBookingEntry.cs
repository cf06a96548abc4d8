/*
 * Holds one player slot of an auto booking, flagged deleted rather than removed; Clone returns a
 * shallow memberwise copy.
 */
namespace SolsaVia.Core.Entities
{
    public class AutoBookingEntry
    {
        public bool Deleted { get; set; }

        public int Index { get; set; }

        public bool IsEditable { get; set; }

        public int PlayerId { get; set; }

        public string PlayerName { get; set; }

        public AutoBookingEntry Clone() => (AutoBookingEntry)MemberwiseClone();
    }
}
