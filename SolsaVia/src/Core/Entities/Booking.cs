/*
 * Plain data for a booking: club id, course name, date, timeslot, player limit and BookingEntry
 * list, with nullable nine-hole, affiliated-only, start-tee and ticket values.
 */
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class Booking
    {
        public int ClubId { get; set; }

        public string CourseName { get; set; }

        public DateTime Date { get; set; }

        public IList<BookingEntry> Entries { get; set; }

        public bool? IsAffiliatedMembersOnly { get; set; }

        public bool? IsNineHole { get; set; }

        public int MaxPlayerCount { get; set; }

        public int? StartTee { get; set; }

        public int? TicketId { get; set; }

        public int TimeslotId { get; set; }
    }
}
