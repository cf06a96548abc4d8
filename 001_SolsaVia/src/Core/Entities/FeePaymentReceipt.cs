namespace SolsaVia.Core.Entities
{
    public class FeePaymentReceipt
    {
        public int UnattendedFeePaymentId { get; set; }
    }
}
