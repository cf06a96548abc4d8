/*
 * Booking availability states for a date. The first member's EnumMember value is
 * AutobookingAvailable, which has a lower-case b.
 */
using System.Runtime.Serialization;

namespace SolsaVia.Core.Entities
{
    public enum BookingDateStatus
    {
        [EnumMember(Value = "AutobookingAvailable")]
        AutoBookingAvailable,

        Available,

        ClosedOrFullyBooked,

        NoTimesheet
    }
}
