/*
 * Starts the repository's API server on a free loopback port and builds one config (host, API key,
 * third-party code) that both test Sessions and the app on a Device use to reach it. SignIn drives
 * a Session through the login call. StartApp and SignInOnDevice write the same config into the
 * app's assets and script its login screen. The server lives as long as the fixture and is shut
 * down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.Hosting;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolsaVia.Api;
using SolsaVia.Core;
using SolsaVia.Security;
using SolsaVia.Services.Rest;
using Xunit;

namespace SolsaVia.Tests.Api
{
    // Runs the API server of this repository on a free localhost port for the tests of one class.
    public sealed class ApiFixture : IDisposable
    {
        private readonly WebApplication _server;

        public ApiFixture()
        {
            // Binding to port 0 lets the OS pick an unused port; the listener is stopped at once
            // so the server can bind that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            _server = ApiServer.Start(port);
            // The key and third-party code come from the appsettings.json beside the test
            // assembly; a missing key gives null.
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            Config = new Dictionary<string, string>
            {
                ["ApiHost"] = "localhost:" + port,
                ["ApiKey"] = (string) settings["ApiKey"],
                ["ThirdPartyCode"] = (string) settings["ThirdPartyCode"],
            };
        }

        public IDictionary<string, string> Config { get; }

        // Starts the app on a device that uses this server, with the device's data in the folder (a new one if none is given).
        public Device StartApp(string dataFolder = null)
        {
            // Written before the Device is created; each call overwrites the file with the same
            // values.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "settings.json"), JsonConvert.SerializeObject(Config));
            var device = new Device(Path.Combine(AppContext.BaseDirectory, "SolsaViaTeeBookingMobileUI.dll"), dataFolder ?? Path.Combine(Path.GetTempPath(), "solsavia-" + Guid.NewGuid().ToString("N")));
            device.Start();
            return device;
        }

        public async Task<Session> SignIn(string memberNumber)
        {
            var session = new Session(Config);
            // Test passwords are "golf" plus the member number, so member 1001 signs in with
            // golf1001; a refused login fails the calling test here.
            Assert.Equal(LoginResult.Success, await session.LoginAsync(memberNumber, "golf" + memberNumber, CancellationToken.None));
            return session;
        }

        // The app on a fresh device, signed in as the member.
        public Device SignInOnDevice(string member)
        {
            var device = StartApp();
            device.Run("type userNameField " + member);
            device.Run("type passwordField golf" + member);
            // Tap output that begins with "== MainActivity" is what shows the login got past the
            // login screen.
            Assert.StartsWith("== MainActivity", device.Run("tap loginButton"));
            return device;
        }

        /// <summary>
        /// Blocks until the server's asynchronous disposal has finished.
        /// </summary>
        public void Dispose() => _server.DisposeAsync().AsTask().Wait();
    }

    // The security manager and services as the app wires them, without the app's screens.
    public sealed class Session : SecurityManager, IAppContext
    {
        private readonly IDictionary<string, string> _config;

        public Session(IDictionary<string, string> config)
        {
            _config = config;
            User = new SolsaViaPrincipal();
            AuthenticationService = Service<RestAuthenticationService>();
        }

        public string Name => "SolsaViaTeeBooking";

        public string Platform => "Android 13";

        public string UniqueId { get; } = Guid.NewGuid().ToString("N");

        public string Version => "1.0.0";

        /// <summary>
        /// Builds any service by reflection, passing this session as its first two constructor
        /// arguments and the shared config as the third; a type without that constructor fails at
        /// run time.
        /// </summary>
        public T Service<T>() => (T) Activator.CreateInstance(typeof(T), this, this, _config);

        public override void Initialize()
        {
        }

        /// <summary>
        /// These overrides do nothing, so the callback is never run and the identity is never
        /// stored or deleted; it lives only in User.
        /// </summary>
        public override void RequireLogin(Action callback)
        {
        }

        public override void RequireLogin(Action callback, bool autoLogin)
        {
        }

        public override void RequireLogin(Action callback, bool autoLogin, bool deferLogin)
        {
        }

        protected override void DeleteCurrentIdentity()
        {
        }

        /// <summary>
        /// A User.Identity that isn't a SolsaViaIdentity throws InvalidCastException here.
        /// </summary>
        protected override SolsaViaIdentity GetCurrentIdentity() => (SolsaViaIdentity) User.Identity;

        protected override void SaveCurrentIdentity()
        {
        }
    }
}
