/*
 * Green fee payment data: club and course ids, course name, date, player limit, nullable nine-hole
 * flag and payment id, and its GreenFeePaymentEntry lines.
 */
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class GreenFeePayment
    {
        public int ClubId { get; set; }

        public int CourseId { get; set; }

        public string CourseName { get; set; }

        public DateTime Date { get; set; }

        public IList<GreenFeePaymentEntry> Entries { get; set; }

        public bool? IsNineHole { get; set; }

        public int MaxPlayerCount { get; set; }

        public int? PaymentId { get; set; }
    }
}
