/*
 * Claim type names for the user name and the user id.
 */
namespace SolsaVia.Security
{
    public static class ClaimTypes
    {
        public const string UserName = "solsavia:membernumber";

        public const string UserId = "passportId";
    }
}
