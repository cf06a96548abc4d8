/*
 * Calls the auth/ endpoints to log in with a user name and password, renew or revoke an access
 * token, and change the password. Login and renewal replace the client's Authorization header with
 * SecurityToken as a bearer value before they post. Password change and logout use
 * EnsureAuthorizationHeader instead. When a call has a body, it serializes an anonymous object to
 * JSON. Each call throws whatever WrapIfNetworkException returns if the send fails, then gives the
 * response to GetResult inside a using block. The two token calls return the Token string from the
 * parsed result.
 */
using SolsaVia.Core;
using SolsaVia.Resources;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestAuthenticationService : RestService, IAuthenticationService
    {
        public RestAuthenticationService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            // The trailing slash keeps the relative paths used below, such as credentials-token,
            // beneath auth/ instead of replacing the last segment of the base path.
            Client.BaseAddress = new Uri(Client.BaseAddress, "auth/");
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")); 
        }

        public async Task<string> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");

            if (password == null)
                throw new ArgumentNullException("password");

            var parameters = new {
                username = userName,
                password = password
            };

            string json = JsonConvert.SerializeObject(parameters);

            // Clears any Authorization header left by an earlier call on this client and then
            // installs SecurityToken, so the login request never carries a header set by a
            // previous call.
            if (Client.DefaultRequestHeaders.Contains("Authorization"))
                Client.DefaultRequestHeaders.Remove("Authorization");

            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SecurityToken);

            HttpResponseMessage response;
            // The request content is disposed when this block ends, after PostAsync has finished.
            // The response outlives it and is disposed in the using block below.
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Any exception from sending, including cancellation, goes to
                // WrapIfNetworkException, and whatever that method returns is thrown.
                try
                {
                    response = await Client.PostAsync("credentials-token", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                // The Token field of the parsed body is the method's result. It is read without
                // the null-conditional guard used elsewhere.
                return result["Token"].Value<string>();
            }
        }

        /// <summary>
        /// Posts the new password as password and the existing one as currentpassword. Both are
        /// checked for null before any header is touched or any request is built.
        /// </summary>
        public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        {
            if (currentPassword == null)
                throw new ArgumentNullException("currentPassword");

            if (newPassword == null)
                throw new ArgumentNullException("newPassword");

            var parameters = new
            {
                password = newPassword,
                currentpassword = currentPassword
            };

            string json = JsonConvert.SerializeObject(parameters);

            // Unlike login and renewal, this call relies on EnsureAuthorizationHeader rather than
            // installing SecurityToken itself.
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("change-password", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                // The parsed body is discarded. Awaiting GetResult still lets anything it throws
                // for this response reach the caller.
                await GetResult(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the current token as renewToken in the body and authorizes with SecurityToken, the
        /// same header handling as AuthenticateAsync. Returns the Token field of the reply.
        /// </summary>
        public async Task<string> RenewAccessTokenAsync(string accessToken, CancellationToken cancellationToken)
        {
            if (accessToken == null)
                throw new ArgumentNullException("accessToken");

            var parameters = new
            {
                renewToken = accessToken,
            };

            string json = JsonConvert.SerializeObject(parameters);

            if (Client.DefaultRequestHeaders.Contains("Authorization"))
                Client.DefaultRequestHeaders.Remove("Authorization");

            Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SecurityToken);

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("renew-token", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result["Token"].Value<string>();
            }
        }

        /// <summary>
        /// Issues a GET to logout under the header set by EnsureAuthorizationHeader. No body is
        /// sent and nothing is returned.
        /// </summary>
        public async Task RevokeAccessTokenAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync("logout", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(false);
            }
        }
    }
}
