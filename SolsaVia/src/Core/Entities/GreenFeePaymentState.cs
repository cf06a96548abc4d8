/*
 * Adds to GreenFeePayment the same outcome fields BookingState adds to Booking: confirmation,
 * payment requirement, message, card, gateway URI and signature.
 */
namespace SolsaVia.Core.Entities
{
    public class GreenFeePaymentState : GreenFeePayment
    {
        public bool Confirmed { get; set; }

        public bool IsPaymentRequired { get; set; }

        public string Message { get; set; }

        public PaymentCard PaymentCard { get; set; }

        public string PaymentGatewayUri { get; set; }

        public string Signature { get; set; }
    }
}
