/*
 * Fetches the signed-in user's profile from the user endpoint, chooses the bearer token to send,
 * and maps the JSON result to UserProfile.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Security;

namespace SolsaVia.Services.Rest
{
    public class RestUserService : RestService, IUserService
    {
        public RestUserService(ISecurityContext securityContext, IAppContext appContext, System.Collections.Generic.IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            // The trailing slash matters here. A later relative path such as user-details then
            // resolves under user/; without the slash it would replace the last segment instead.
            Client.BaseAddress = new System.Uri(Client.BaseAddress, "user/");
        }

        public async Task<UserProfile> GetUserProfileAsync(CancellationToken cancellationToken)
        {
            SolsaViaIdentity identity = (SolsaViaIdentity)SecurityContext.User.Identity;
            // Uses the identity's own token while it is unexpired, and otherwise falls back to the
            // base class's SecurityToken.
            string token = identity.IsAuthenticated ? identity.AccessToken.RawData : SecurityToken;

            return await GetUserProfileAsync(token, cancellationToken);
        }

        public async Task<UserProfile> GetUserProfileAsync(string accessToken, CancellationToken cancellationToken)
        {
            // An empty token leaves the header to the base class. Otherwise the default header is
            // replaced only when it differs. Because DefaultRequestHeaders belong to the shared
            // client, the new token also applies to later requests made with it.
            if (string.IsNullOrEmpty(accessToken))
                EnsureAuthorizationHeader();
            else if (Client.DefaultRequestHeaders.Authorization?.Parameter != accessToken)
            {
                Client.DefaultRequestHeaders.Remove("Authorization");
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            HttpResponseMessage response;

            try
            {
                // NOTE: Avoid resolving to /user/{memberNoOrPassportId}
                response = await Client.GetAsync("user-details", cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // Any failure while sending is passed through WrapIfNetworkException, and its
                // result is thrown in place of the original.
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result.ToObject<UserProfile>();
            }
        }
    }
}
