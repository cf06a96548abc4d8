/*
 * Login outcomes: success, invalid credentials or an unaffiliated account.
 */
namespace SolsaVia.Security
{
    public enum LoginResult
    {
        Success,

        InvalidCredentials,

        Unaffiliated
    }
}
