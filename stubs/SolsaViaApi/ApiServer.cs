// Replacement of the SolsaVia API server for local runs: host, HTTPS, tokens, routing and errors.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal static class Program
    {
        public static void Main()
        {
            ApiServer.Start(0).WaitForShutdown();
        }
    }

    internal sealed class ApiException : Exception
    {
        public ApiException(int status, string type, string message) : base(message)
        {
            Status = status;
            Type = type;
        }

        public int Status { get; }

        public string Type { get; }
    }

    // The data of one request as the handlers see it.
    internal sealed class Call
    {
        public JObject Body;
        public Member User;
        public string ClientId;
        public HttpContext Http;

        public string Owner => User != null ? "u:" + User.PassportId : "c:" + ClientId;

        public Member RequireUser() => User ?? throw new ApiException(401, "UnauthorizedException", "Please sign in first.");

        public JToken this[string name]
        {
            get
            {
                string query = Http.Request.Query[name];
                return Body?.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? (query != null ? new JValue(query) : null);
            }
        }

        public int? Int(string name) => this[name] is JToken t && t.Type != JTokenType.Null ? (int?) t : Route(name);

        public bool Bool(string name) => this[name] is JToken t && t.Type != JTokenType.Null && (bool) t;

        public string Str(string name) => this[name] is JToken t && t.Type != JTokenType.Null ? (string) t : null;

        public DateTime? Date(string name) => this[name] is JToken t && t.Type != JTokenType.Null ? (DateTime?) t : null;

        int? Route(string name) => Http.Request.RouteValues.TryGetValue(name, out object v) && int.TryParse(v as string, out int i) ? i : null;
    }

    public static class ApiServer
    {
        public const string UserIssuer = "SolsaVia";

        static readonly JwtSecurityTokenHandler Tokens = new JwtSecurityTokenHandler { MapInboundClaims = false };

        // Builds and starts a server with its own state; port 0 means the port of the settings file.
        public static WebApplication Start(int port)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            IConfiguration config = builder.Configuration;
            Store store = Store.Load(Path.Combine(AppContext.BaseDirectory, config["DataFile"]));
            store.Port = port != 0 ? port : config.GetValue<int>("Port");
            store.Key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["ApiKey"]));
            store.UserKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["UserTokenKey"]));
            store.ThirdPartyCode = config["ThirdPartyCode"];
            store.TokenMinutes = config.GetValue("TokenMinutes", 60);
            string certFile = HomePath(config["CertFile"]), keyFile = HomePath(config["KeyFile"]);
            if (!File.Exists(certFile) || !File.Exists(keyFile))
                throw new FileNotFoundException("No certificate for localhost; run stubs/SolsaViaApi/trust-dev-cert.sh first.", certFile);
            var certificate = X509Certificate2.CreateFromPemFile(certFile, keyFile);
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(store.Port, o => o.UseHttps(certificate)));

            var app = builder.Build();
            AccountApi.Map(app, store);
            TeeBookingApi.Map(app, store);
            ScorecardApi.Map(app, store);
            MyGolfApi.Map(app, store);
            app.MapGet("/payment/{signature}", (string signature) => Results.Content(Billing.Page(PaymentPage(store, signature)), "text/html"));
            app.MapGet("/payment/{signature}/return", (string signature) => Results.Content("<html><body>Returning to the app…</body></html>", "text/html"));
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static string HomePath(string path) =>
            path.StartsWith("~/") ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Substring(2)) : Path.Combine(AppContext.BaseDirectory, path);

        internal static void Map(WebApplication app, Store store, string verb, string path, Func<Call, Store, object> handler)
        {
            app.MapMethods("/api/v1/" + path, new[] { verb }, async context =>
            {
                int status = 200;
                JObject result;
                try
                {
                    var call = new Call { Http = context, ClientId = context.Request.Headers["X-DG-AppClientId"] };
                    string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    if (text.Trim().Length > 0)
                        call.Body = JObject.Parse(text);
                    lock (store)
                    {
                        call.User = Authenticate(store, context.Request.Headers.Authorization.ToString());
                        result = JObject.FromObject(handler(call, store) ?? new JObject());
                    }
                }
                catch (ApiException ex)
                {
                    status = ex.Status;
                    result = new JObject { ["ExceptionMessage"] = ex.Message, ["ExceptionType"] = "SolsaVia.Api." + ex.Type };
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is Newtonsoft.Json.JsonException)
                {
                    status = 400;
                    result = new JObject { ["ExceptionMessage"] = "The request is not valid: " + ex.Message, ["ExceptionType"] = "SolsaVia.Api.BadRequestException" };
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    status = 500;
                    result = new JObject { ["ExceptionMessage"] = "An error has occurred.", ["ExceptionType"] = "SolsaVia.Api.ServerException" };
                }
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString(Newtonsoft.Json.Formatting.None));
            });
        }

        // The caller's member for a user token, null for an app token; 401 for anything else.
        static Member Authenticate(Store store, string header)
        {
            if (!header.StartsWith("Bearer "))
                throw new ApiException(401, "UnauthorizedException", "Authorization has been denied for this request.");
            ClaimsPrincipal principal = Validate(store, header.Substring(7), true);
            return principal.FindFirst("iss").Value == store.ThirdPartyCode ? null : UserOf(store, principal);
        }

        static ClaimsPrincipal Validate(Store store, string token, bool lifetime)
        {
            try
            {
                var parameters = new TokenValidationParameters
                {
                    IssuerSigningKeyResolver = (_, unvalidated, _, _) => new[] { unvalidated.Issuer == UserIssuer ? store.UserKey : store.Key },
                    ValidIssuers = new[] { store.ThirdPartyCode, UserIssuer },
                    ValidateAudience = false,
                    ValidateLifetime = lifetime,
                    ClockSkew = TimeSpan.FromSeconds(30),
                };
                return Tokens.ValidateToken(token, parameters, out _);
            }
            catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
            {
                throw new ApiException(401, "UnauthorizedException", "Authorization has been denied for this request.");
            }
        }

        static Member UserOf(Store store, ClaimsPrincipal principal)
        {
            string jti = principal.FindFirst("jti")?.Value;
            Member member = store.Members.Find(m => m.PassportId.ToString() == principal.FindFirst("passportId")?.Value);
            if (member == null || jti == null || store.Revoked.Contains(jti))
                throw new ApiException(401, "UnauthorizedException", "The session has ended; please sign in again.");
            return member;
        }

        internal static string IssueToken(Store store, Member member)
        {
            DateTime now = DateTime.UtcNow;
            var claims = new[]
            {
                new Claim("passportId", member.PassportId.ToString()),
                new Claim("solsavia:membernumber", member.Number),
                new Claim("jti", Guid.NewGuid().ToString("N")),
            };
            var token = new JwtSecurityToken(UserIssuer, null, claims, now, now.AddMinutes(store.TokenMinutes), new SigningCredentials(store.UserKey, SecurityAlgorithms.HmacSha256));
            return Tokens.WriteToken(token);
        }

        // A user token, expired or not, that this server issued and that was not revoked.
        internal static Member RenewableUser(Store store, string token)
        {
            ClaimsPrincipal principal = Validate(store, token ?? "", false);
            if (principal.FindFirst("iss").Value != UserIssuer)
                throw new ApiException(401, "UnauthorizedException", "Not a user token.");
            return UserOf(store, principal);
        }

        internal static void Revoke(Call call, Store store) => store.Revoked.Add(Tokens.ReadJwtToken(call.Http.Request.Headers.Authorization.ToString().Substring(7)).Id);

        internal static string PaymentPage(Store store, string signature) => $"https://localhost:{store.Port}/payment/{signature}";
    }

    // The card billing service: it declines every charge except those that a test has approved by the payment's signature.
    public static class Billing
    {
        static readonly HashSet<string> Approved = new HashSet<string>();

        public static void Approve(string signature)
        {
            lock (Approved)
                Approved.Add(signature);
        }

        internal static bool Charge(string signature, decimal amount)
        {
            lock (Approved)
                return Approved.Remove(signature) && amount > 0;
        }

        internal static string Page(string page) =>
            "<html><body><h1>Card payment</h1><p>Card 4242 4242 4242 4242</p><a href=\"" + page + "/return?card=4242424242424242\">Pay</a></body></html>";
    }
}
