/*
 * Pairs one date with its BookingDateStatus value; the class has no logic.
 */
using System;

namespace SolsaVia.Core.Entities
{
    public class BookingDateInfo
    {
        public DateTime Date { get; set; }

        public BookingDateStatus Status { get; set; }
    }
}
