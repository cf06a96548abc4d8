/*
 * Receipt data for an unattended fee payment: the payment id, amount, card number text, club id
 * and name, payment date and its GreenFeePaymentEntry lines.
 */
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class FeePaymentReceipt
    {
        public int UnattendedFeePaymentId { get; set; }

        public float Amount { get; set; }

        public string CardNumber { get; set; }

        public int ClubId { get; set; }

        public string ClubName { get; set; }

        public IList<GreenFeePaymentEntry> Entries { get; set; }

        public DateTime PaymentDate { get; set; }
    }
}
