/*
 * Payment card brands with EnumMember names. DinersClub is the only member whose EnumMember value,
 * Diners, differs from its member name.
 */
using System.Runtime.Serialization;

namespace SolsaVia.Core.Entities
{
    public enum PaymentCardType
    {
        [EnumMember(Value = "Diners")]
        DinersClub,

        [EnumMember(Value = "MasterCard")]
        MasterCard,

        [EnumMember(Value = "Visa")]
        Visa,

        [EnumMember(Value = "AmericanExpress")]
        AmericanExpress,
    }
}
