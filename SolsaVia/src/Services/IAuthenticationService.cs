/*
 * Contract with the authentication backend. It signs in with credentials for a string result,
 * renews an access token into a new string, revokes it, and changes the password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services
{
    public interface IAuthenticationService
    {
        Task<string> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken);

        Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken);

        Task<string> RenewAccessTokenAsync(string accessToken, CancellationToken cancellationToken);

        Task RevokeAccessTokenAsync(CancellationToken cancellationToken);
    }
}
