/*
 * A suggested booking date. IsAutoBooking is true only when Type equals AutoBooking exactly, with
 * matching case.
 */
using System;

namespace SolsaVia.Core.Entities
{
    public class SuggestedBookingDateInfo
    {
        public DateTime Date { get; set; }

        public bool IsAutoBooking { get => Type == "AutoBooking"; }

        public string Type { get; set; }
    }
}
