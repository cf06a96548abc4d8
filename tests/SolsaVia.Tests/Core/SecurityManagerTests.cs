/*
 * Tests SecurityManager through a subclass that keeps the stored identity in a property, paired
 * with an authentication service stub that returns a set token or fails with a set error. The
 * tests cover refused and successful sign-in, automatic sign-in with an expired token, renewal of
 * a started session's token, and when the announcement shows. Tokens come from SecurityTests.Token
 * and differ only in their expiry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Security;
using SolsaVia.Services;
using Xunit;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.Tests.Core
{
    public class SecurityManagerTests
    {
        private static string Token(DateTime expires) => SecurityTests.Token(expires);

        [Theory]
        [InlineData(typeof(InvalidCredentialException), LoginResult.InvalidCredentials)]
        [InlineData(typeof(UnaffiliatedMemberException), LoginResult.Unaffiliated)]
        public async Task RefusedSignInKeepsTheUserSignedOut(Type error, LoginResult expected)
        {
            // The error type is created through its parameterless constructor and raised by the
            // stub when authenticating.
            var manager = new TestSecurityManager(new TestAuthenticationService { Error = (Exception)Activator.CreateInstance(error) });

            Assert.Equal(expected, await manager.LoginAsync("1001", "wrong", CancellationToken.None));
            // A refused sign-in must leave no identity saved and raise no Authenticated event.
            Assert.False(manager.User.Identity.IsAuthenticated);
            Assert.Null(manager.Saved);
            Assert.Equal(0, manager.AuthenticatedCount);
        }

        [Fact]
        public async Task SignInSavesTheIdentity()
        {
            var manager = new TestSecurityManager(new TestAuthenticationService { Token = Token(DateTime.UtcNow.AddHours(1)) });

            Assert.Equal(LoginResult.Success, await manager.LoginAsync("1001", "golf1001", CancellationToken.None));
            Assert.True(manager.User.Identity.IsAuthenticated);
            // The saved identity is the one now on the principal, named by the user name passed
            // in.
            Assert.Equal("1001", manager.Saved.Name);
            Assert.Equal(1, manager.AuthenticatedCount);
            manager.Stop();
        }

        [Fact]
        public async Task AutoSignInRenewsAnExpiredToken()
        {
            var expired = Token(DateTime.UtcNow.AddMinutes(-5));
            var service = new TestAuthenticationService { Token = Token(DateTime.UtcNow.AddHours(1)) };
            // The manager starts with an identity whose token expired five minutes ago.
            var manager = new TestSecurityManager(service, SolsaViaIdentity.Create("1001", expired));

            Assert.True(await manager.AutoLoginAsync(CancellationToken.None));
            // The expired token, not a password, is what the service is asked to renew.
            Assert.Equal(expired, service.RenewedToken);
            Assert.True(manager.User.Identity.IsAuthenticated);
            Assert.Equal(service.Token, manager.Saved.AccessToken.RawData);
            manager.Stop();
        }

        [Fact]
        public async Task RefusedAutoSignInLeavesTheUserSignedOut()
        {
            // This is the services exception type aliased at the top, not the system one.
            var service = new TestAuthenticationService { Error = new UnauthorizedAccessException() };
            var manager = new TestSecurityManager(service, SolsaViaIdentity.Create("1001", Token(DateTime.UtcNow.AddMinutes(-5))));

            // A refused renewal returns false and leaves nothing saved or authenticated.
            Assert.False(await manager.AutoLoginAsync(CancellationToken.None));
            Assert.False(manager.User.Identity.IsAuthenticated);
            Assert.Null(manager.Saved);
        }

        [Fact]
        public async Task StartedSessionRenewsItsTokenBeforeItExpires()
        {
            var service = new TestAuthenticationService { Token = Token(DateTime.UtcNow.AddHours(1)) };
            // The token runs out 30 seconds after the test starts, so it is close to expiry when
            // Start runs.
            var manager = new TestSecurityManager(service, SolsaViaIdentity.Create("1001", Token(DateTime.UtcNow.AddSeconds(30))));

            manager.Start();

            // Polls at most 100 times 50 ms, about five seconds, until a renewed identity has been
            // saved.
            for (var i = 0; i < 100 && manager.Saved == null; i++)
                await Task.Delay(50);
            // Stopping before the asserts means the session is stopped even when an assert fails.
            manager.Stop();
            // The null-conditional turns a timeout into a failed comparison instead of a
            // NullReferenceException.
            Assert.Equal(service.Token, manager.Saved?.AccessToken.RawData);
            Assert.Equal("1001", manager.User.Identity.Name);
        }

        [Fact]
        public void AnnouncementShowsUntilViewedUnlessTheUserIsCheckedIn()
        {
            var manager = new TestSecurityManager(new TestAuthenticationService());

            Assert.True(manager.ShowAnnouncement());
            manager.User.CheckInStatus = new CheckInStatus { IsCheckedIn = true };
            // A checked-in user is not shown the announcement; once viewed, it stays hidden after
            // checking out as well.
            Assert.False(manager.ShowAnnouncement());
            manager.User.CheckInStatus.IsCheckedIn = false;
            manager.ViewedAnnouncement();
            Assert.False(manager.ShowAnnouncement());
        }

        /// <summary>
        /// Replaces the login screens and persistent storage: Initialize and the RequireLogin
        /// overloads do nothing, and the stored identity lives in Saved.
        /// </summary>
        private class TestSecurityManager : SecurityManager
        {
            public TestSecurityManager(IAuthenticationService authenticationService, SolsaViaIdentity identity = null)
            {
                AuthenticationService = authenticationService;
                User = new SolsaViaPrincipal(identity ?? new SolsaViaIdentity());
                // Counts each Authenticated event so tests can tell whether a sign-in completed.
                Authenticated += (sender, e) => AuthenticatedCount++;
            }

            public int AuthenticatedCount { get; private set; }

            /// <summary>
            /// Starts null, so a non-null value shows that the manager saved an identity.
            /// </summary>
            public SolsaViaIdentity Saved { get; private set; }

            public override void Initialize() { }

            public override void RequireLogin(Action callback) { }

            public override void RequireLogin(Action callback, bool autoLogin) { }

            public override void RequireLogin(Action callback, bool autoLogin, bool deferLogin) { }

            protected override void DeleteCurrentIdentity() => Saved = null;

            protected override SolsaViaIdentity GetCurrentIdentity() => Saved;

            /// <summary>
            /// Saves the identity now on the principal, cast back to the app's identity type.
            /// </summary>
            protected override void SaveCurrentIdentity() => Saved = (SolsaViaIdentity)User.Identity;
        }

        private class TestAuthenticationService : IAuthenticationService
        {
            public Exception Error { get; set; }

            public string RenewedToken { get; private set; }

            public string Token { get; set; }

            /// <summary>
            /// A set Error takes precedence over Token.
            /// </summary>
            public Task<string> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken) =>
                Error == null ? Task.FromResult(Token) : Task.FromException<string>(Error);

            public Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken) => Task.CompletedTask;

            public Task<string> RenewAccessTokenAsync(string accessToken, CancellationToken cancellationToken)
            {
                // The token is recorded before the outcome is chosen, so it is kept even when
                // renewal fails.
                RenewedToken = accessToken;
                return Error == null ? Task.FromResult(Token) : Task.FromException<string>(Error);
            }

            public Task RevokeAccessTokenAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
