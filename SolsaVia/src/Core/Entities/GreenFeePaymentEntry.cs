/*
 * One fee line of a payment: amount, fee id and description, list index, nine-hole flag, and a
 * booked flag with a fail reason.
 */
namespace SolsaVia.Core.Entities
{
    public class GreenFeePaymentEntry
    {
        public float Amount { get; set; }

        public bool Booked { get; set; }

        public string ClubFeeDescription { get; set; }

        public string FailReason { get; set; }

        public int FeeId { get; set; }

        public int Index { get; set; }

        public bool? IsNineHole { get; set; }
    }
}
