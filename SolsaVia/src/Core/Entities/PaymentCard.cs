/*
 * Holds a payment card's holder name, its number as text and its PaymentCardType.
 */
namespace SolsaVia.Core.Entities
{
    public class PaymentCard
    {
        public string Holder { get; set; }

        public string Number { get; set; }

        public PaymentCardType Type { get; set; }
    }
}
