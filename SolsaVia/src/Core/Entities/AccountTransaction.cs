/*
 * Plain data holders for an account statement entry and its itemised lines, shaped for
 * Newtonsoft.Json. Two properties take different JSON names than their C# names, and each amount
 * and balance is kept both as a number and as display text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolsaVia.Core.Entities
{
    public class AccountTransaction
    {
        public int Id { get; set; }
        public string Club { get; set; }
        
        /// <summary>
        /// The incoming JSON key TranDate fills Date; without this attribute that key would not
        /// bind to this property.
        /// </summary>
        [JsonProperty(PropertyName = "TranDate")]
        public DateTime? Date { get; set; }
        public string Description { get; set; }
        public decimal? Amount { get; set; }
        public string AmountText { get; set; }
        public decimal? Balance { get; set; }
        public string BalanceText { get; set; }
        
        [JsonProperty(PropertyName = "BalanceAsAtUtc")]
        public DateTime? BalanceAsAt { get; set; }
        public IList<AccountTransactionLineDetail> LoyaltyPoints { get; set; }
        
        public AccountTransaction()
        {
        }
    }

    public class AccountTransactionLineDetail
    {
        public int LineNo { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public string AmountText { get; set; }
        
        public AccountTransactionLineDetail()
        {
        }
    }
}
