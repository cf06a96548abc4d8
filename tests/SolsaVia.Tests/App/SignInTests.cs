/*
 * Drives the app on a device against the API server through one member's whole sign-in cycle: a
 * refused password, a successful sign-in, a relaunch with the stored token swapped for an expired
 * one, sign-out, and entry as a guest. All three launches share one data directory, so each phase
 * starts from what the previous one left on disk. The preferences file found during the first
 * launch is edited between launches, while no app is running.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The sign-in job through the app's screens on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class SignInTests : IClassFixture<ApiFixture>
    {
        /// <summary>
        /// Shared by every test in the class; it starts the app against the server.
        /// </summary>
        private readonly ApiFixture _api;

        public SignInTests(ApiFixture api) => _api = api;

        // A token of member 1001 that the server issued an hour ago and that has expired since.
        private string ExpiredToken() =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("SolsaVia", null,
                new[] { new Claim("passportId", "5001"), new Claim("solsavia:membernumber", "1001"), new Claim("jti", Guid.NewGuid().ToString("N")) },
                DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes((string)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))["UserTokenKey"])), SecurityAlgorithms.HmacSha256)));

        [Fact]
        public void MemberSignsInStaysSignedInAndSignsOut()
        {
            // A fresh directory per run, so no identity left by an earlier run can skip the login
            // screen.
            var data = Path.Combine(Path.GetTempPath(), "solsavia-signin-" + Guid.NewGuid().ToString("N"));
            string preferences;

            // The directory is still empty here, so the app must open on the login screen.
            using (var device = _api.StartApp(data))
            {
                Assert.StartsWith("== LoginActivity", device.Screen());
                device.Run("type userNameField 1001");
                // With only the user name typed, tapping login must not raise a dialog.
                Assert.DoesNotContain("-- dialog", device.Run("tap loginButton"));
                device.Run("type passwordField wrong");
                var screen = device.Run("tap loginButton");
                Assert.Contains("-- dialog: Invalid user name", screen);
                // After the refusal the password field is emptied, so the next typed password
                // starts clean.
                Assert.Contains("passwordField (EditText) \"\"", screen);
                device.Run("tap OK");
                device.Run("type passwordField golf1001");
                screen = device.Run("tap loginButton");
                Assert.StartsWith("== MainActivity", screen);
                Assert.DoesNotContain("! error", screen);
                // Single fails unless exactly one preferences file exists anywhere under the data
                // directory.
                preferences = Directory.GetFiles(data, "solsavia.preferences*", SearchOption.AllDirectories).Single();
                Assert.Contains("anna.fairway@example.com", File.ReadAllText(preferences));
            }

            // The file is changed only after the first app has closed, so no running app holds it.
            var stored = JObject.Parse(File.ReadAllText(preferences));
            var token = stored.Properties().Single(p => p.Name.EndsWith("solsavia.accessToken"));
            // The replacement is still signed with the configured key and names member 1001, so it
            // differs from a real token only in having expired.
            token.Value = ExpiredToken();
            File.WriteAllText(preferences, stored.ToString());

            using (var device = _api.StartApp(data))
            {
                // The app is expected to renew the expired token rather than fall back to the
                // login screen.
                Assert.StartsWith("== MainActivity", device.Screen());
                // The renewed token must have replaced the expired one in the stored preferences.
                Assert.DoesNotContain((string)token.Value, File.ReadAllText(preferences));
                var screen = device.Run("menu signOutAction");
                Assert.StartsWith("== LoginActivity", screen);
                Assert.Contains("userNameField (EditText) \"\"", screen);
            }

            using (var device = _api.StartApp(data))
            {
                // Sign-out removed the stored identity, so this launch opens on the login screen
                // again.
                Assert.StartsWith("== LoginActivity", device.Screen());
                Assert.StartsWith("== MainActivity", device.Run("tap guestButton"));
            }

            Directory.Delete(data, true);
        }
    }
}
