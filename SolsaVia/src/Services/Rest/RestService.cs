/*
 * Base class for REST API clients. Each instance gets its own HttpClient aimed at the configured
 * host's api/v1 path and tagged with app identification headers. It picks a bearer token: the
 * signed-in user's access token, or otherwise a locally signed HS256 JWT cached in static fields
 * and shared by every instance for ten hours. Subclasses are expected to call
 * EnsureAuthorizationHeader before a request, send with PostJsonContent, and read the reply with
 * GetResult. GetResult turns error bodies into typed exceptions, and network-level failures become
 * ServiceUnreachableException.
 */
using SolsaVia.Core;
using SolsaVia.Resources;
using SolsaVia.Security;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public abstract class RestService
    {
        /// <summary>
        /// Static, so one cached app token and its expiry are shared by all RestService subclasses
        /// and instances.
        /// </summary>
        static DateTime _expires;
        static string _securityToken;
        readonly IDictionary<string, string> _config;
        readonly JsonSerializer _serializer = JsonSerializer.CreateDefault();

        protected RestService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
        {
            _config = config ??
                throw new ArgumentNullException("config");
            AppContext = appContext ??
                throw new ArgumentNullException("appContext");
            SecurityContext = securityContext ??
                throw new ArgumentNullException("securityContext");
            Client = new HttpClient
            {
                BaseAddress = new Uri("https://" + _config["ApiHost"] + "/api/v1/"),
            };
            Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(appContext.Name, appContext.Version));
            // The second product token is a parenthesized comment, producing a User-Agent like
            // "Name/Version (Platform, UniqueId)".
            Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(" + appContext.Platform + ", " + appContext.UniqueId + ")"));
            Client.DefaultRequestHeaders.Add("X-DG-AppPlatform", appContext.Platform);
            Client.DefaultRequestHeaders.Add("X-DG-AppClientId", appContext.UniqueId);
        }

        protected IAppContext AppContext
        {
            get;
        }

        protected HttpClient Client
        {
            get;
        }

        protected ISecurityContext SecurityContext
        {
            get;
        }

        protected string SecurityToken
        {
            get
            {
                if (_securityToken == null || _expires < DateTime.UtcNow)
                {
                    // Both now and _expires start at the current UTC time, then only _expires
                    // moves ahead. A token issued at 08:00 UTC is stamped to expire at 18:00 and
                    // is regenerated on the first read after that.
                    var now = _expires = DateTime.UtcNow;

                    _expires = _expires.AddHours(10);

                    // The HMAC key is the UTF-8 bytes of the "ApiKey" setting, and
                    // "ThirdPartyCode" becomes the issuer claim.
                    var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["ApiKey"]));
                    var header = new JwtHeader(new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
                    var payload = new JwtPayload(issuer: _config["ThirdPartyCode"], audience: null, claims: null, notBefore: null, expires: _expires, issuedAt: now);
                    var token = new JwtSecurityToken(header, payload);

                    _securityToken = new JwtSecurityTokenHandler().WriteToken(token);
                }
                return _securityToken;
            }
        }

        protected void EnsureAuthorizationHeader()
        {
            // Assumes the current identity is a SolsaViaIdentity; any other identity type makes
            // this cast throw.
            var identity = (SolsaViaIdentity) SecurityContext.User.Identity;
            var token = identity.IsAuthenticated ? identity.AccessToken.RawData : SecurityToken;
            // The header is only rewritten when the token changes, so repeated calls with the same
            // token leave the shared client untouched.
            if (Client.DefaultRequestHeaders.Authorization?.Parameter != token)
            {
                Client.DefaultRequestHeaders.Remove("Authorization");
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        protected async Task<JObject> GetResult(HttpResponseMessage response)
        {
            // http://www.newtonsoft.com/json/help/html/Performance.htm
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(stream))
            using (var json = new JsonTextReader(reader))
            {
                try
                {
                    // The body is parsed whatever the status code, because error responses carry
                    // ExceptionMessage and ExceptionType fields.
                    var result = (JObject) _serializer.Deserialize(json);
                    if (response.IsSuccessStatusCode)
                        return result;
                    var exceptionMessage = result?["ExceptionMessage"]?.Value<string>() ?? Strings.GenericError;
                    var exceptionType = result?["ExceptionType"]?.Value<string>();
                    // Holds the HTTP status, for example "404 (Not Found)", beneath the
                    // server-supplied message.
                    var innerException = new HttpRequestException(String.Format("{0} ({1})", (int) response.StatusCode, response.ReasonPhrase));
                    // A 401 becomes UnauthorizedAccessException. Other failures go through
                    // ServiceException.CreateException, which receives the server's exception type
                    // name.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new UnauthorizedAccessException(exceptionMessage, innerException);
                    throw ServiceException.CreateException(exceptionMessage, exceptionType, innerException);
                }
                catch (JsonException ex)
                {
                    // Only JSON parse errors reach here; the exceptions thrown above are not
                    // JsonException and propagate unchanged.
                    throw new ServiceException(Strings.GenericError, ex);
                }
            }       
        }

        protected async Task<HttpResponseMessage> PostJsonContent(string apiMethod, string json, CancellationToken cancellationToken)
        {
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    return await Client.PostAsync(apiMethod, content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Every exception from PostAsync passes through the network check before being
                    // rethrown.
                    throw WrapIfNetworkException(ex);
                }
            }
        }

        protected Exception WrapIfNetworkException(Exception ex)
        {
            // Classifies by namespace prefix, so .NET and Java networking or IO exceptions match.
            // HttpRequestException (System.Net.Http) is wrapped with the host name, while
            // TaskCanceledException (System.Threading.Tasks) is returned as is.
            var typeName = ex.GetType().FullName;
            return typeName != null &&
                   (typeName.StartsWith("System.Net.", StringComparison.Ordinal) ||
                   typeName.StartsWith("Java.Net.", StringComparison.Ordinal) ||
                   typeName.StartsWith("Java.IO.", StringComparison.Ordinal)) ?
                       new ServiceUnreachableException(String.Format(Strings.ServiceUnreachableError, Client.BaseAddress.Host), ex) :
                       ex;
        }
    }
}
