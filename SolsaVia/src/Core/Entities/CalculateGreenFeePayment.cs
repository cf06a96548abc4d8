/*
 * Holds FeeEntry lines with a nullable fee and paid fee, the same shape as BookingFee.
 */
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class CalculateGreenFeePayment
    {
        public IList<FeeEntry> Entries { get; set; }

        public float? Fee { get; set; }

        public float? PaidFee { get; set; }
    }
}
