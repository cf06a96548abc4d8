/*
 * Kinds of fee payment: tee booking or unattended green fee payments.
 */
namespace SolsaVia.Core
{
    public enum FeePaymentType
    {
        TeeBooking,

        UnattendedGreenFeePayments
    }
}
