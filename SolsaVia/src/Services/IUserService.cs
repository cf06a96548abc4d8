using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core.Entities;

namespace SolsaVia.Services
{
    /// <summary>
    /// A service providing access to the signed-in user's information.
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Fetches the signed-in user's profile information.
        /// </summary>
        /// <returns>The profile information of the signed-in user.</returns>
        /// <exception cref="System.UnauthorizedAccessException">If calling without a user logged in.</exception>
        Task<UserProfile> GetUserProfileAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Fetches the user's profile information of the specified access token.
        /// Note: This method will not sign the user in.
        /// </summary>
        /// <param name="accessToken">The access token of the user.</param>
        /// <returns>The profile information of the signed-in user.</returns>
        Task<UserProfile> GetUserProfileAsync(string accessToken, CancellationToken cancellationToken);
    }
}
