/*
 * Tracks the signed-in user as a principal built from a JWT access token, and handles login,
 * auto-login, password change and logout through the protected AuthenticationService field.
 * Storing the identity is left to subclasses through the save, get and delete hooks. Each
 * successful sign-in saves the identity and then raises Authenticated. After that, a one-shot
 * timer is armed to fire a minute before the token expires. Its handler renews the token, rebuilds
 * the principal and re-arms the timer, so renewal repeats as a chain until Stop or logout cancels
 * the timer and any renewal in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Services;

using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

using System.Diagnostics.CodeAnalysis;

namespace SolsaVia.Security
{
    public abstract class SecurityManager : ISecurityManager, ISecurityContext
    {
        protected IAuthenticationService AuthenticationService;
        /// <summary>
        /// Set when a timed renewal fails with anything other than cancellation. The chain then
        /// stops without re-arming, and the next StartAccessTokenExpirationMonitoring clears the
        /// flag.
        /// </summary>
        protected bool IsAccessTokenExpirationMonitoringInterrupted;
                
        public abstract void Initialize();
        public abstract void RequireLogin(Action callback);
        public abstract void RequireLogin(Action callback, bool autoLogin);
        public abstract void RequireLogin(Action callback, bool autoLogin, bool deferLogin);

        protected abstract void DeleteCurrentIdentity();
        protected abstract SolsaViaIdentity GetCurrentIdentity();
        protected abstract void SaveCurrentIdentity();
        /// <summary>
        /// AutoReset is false, so each arming fires once; OnTimerElapsed re-arms the timer only
        /// after a successful renewal.
        /// </summary>
        private readonly Timer _timer = new Timer { AutoReset = false };

        protected SecurityManager() => _timer.Elapsed += OnTimerElapsed;

        /// <summary>
        /// Requires User.Identity to be a SolsaViaIdentity holding a token. An
        /// UnauthorizedAccessException from the renewal yields false and leaves User untouched;
        /// other exceptions propagate.
        /// </summary>
        public async Task<bool> AutoLoginAsync(CancellationToken cancellationToken)
        {
            SolsaViaIdentity identity = (SolsaViaIdentity)User.Identity;
            string accessToken;
            try
            {
                accessToken = await Task.Run(() => AuthenticationService.RenewAccessTokenAsync(identity.AccessToken.RawData, cancellationToken), cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            // The user name is reused from the current identity, because the renewal returns only
            // a token string.
            User = new SolsaViaPrincipal(SolsaViaIdentity.Create(User.Identity.Name, accessToken));

            SaveCurrentIdentity();

            RaiseAuthenticatedEvent();

            return true;
        }

        public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        {
            if (currentPassword == null)
                throw new ArgumentNullException(nameof(currentPassword));
            if (newPassword == null)
                throw new ArgumentNullException(nameof(newPassword));

            await Task.Run(() => AuthenticationService.ChangePasswordAsync(currentPassword, newPassword, cancellationToken));
        }

        public event EventHandler Authenticated;

        /// <summary>
        /// Only the two caught exceptions become LoginResult values; any other failure, including
        /// cancellation, propagates to the caller.
        /// </summary>
        public virtual async Task<LoginResult> LoginAsync(string userName, string password, CancellationToken cancellationToken)
        {
            if (userName == null)
                throw new ArgumentNullException(nameof(userName));
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            string accessToken;
            try
            {
                accessToken = await Task.Run(() => AuthenticationService.AuthenticateAsync(userName, password, cancellationToken), cancellationToken);
            }
            catch (InvalidCredentialException)
            {
                return LoginResult.InvalidCredentials;
            }
            catch (UnaffiliatedMemberException)
            {
                return LoginResult.Unaffiliated;
            }

            User = new SolsaViaPrincipal(SolsaViaIdentity.Create(userName, accessToken));

            SaveCurrentIdentity();

            RaiseAuthenticatedEvent();

            return LoginResult.Success;
        }

        /// <summary>
        /// The finally block deletes the saved identity, installs an anonymous principal and raises
        /// Unauthenticated even when revocation throws; that exception still reaches the caller
        /// afterwards.
        /// </summary>
        public virtual async Task LogoutAsync()
        {
            try
            {
                StopAccessTokenExpirationMonitoring();
                await RevokeAccessTokenAsync(CancellationToken.None);
            }
            finally
            {
                DeleteCurrentIdentity();
                User = new SolsaViaPrincipal();
                Unauthenticated?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Unauthenticated;

        /// <summary>
        /// Only raises Unauthenticating; nothing here calls it, LogoutAsync included.
        /// </summary>
        public virtual void NotifyLoggingOut() => Unauthenticating?.Invoke(this, EventArgs.Empty);

        public event EventHandler Unauthenticating;

        protected virtual async Task RevokeAccessTokenAsync(CancellationToken cancellationToken)
        {
            await Task.Run(() => AuthenticationService.RevokeAccessTokenAsync(cancellationToken));
        }

        public virtual SolsaViaPrincipal User { get; protected set; }

        protected virtual async Task<string> RenewAccessTokenAsync(CancellationToken cancellationToken)
        {
            SolsaViaIdentity identity = (SolsaViaIdentity)User.Identity;
            return await AuthenticationService.RenewAccessTokenAsync(identity.AccessToken.RawData, cancellationToken).ConfigureAwait(false);
        }

        public virtual void Start() => StartAccessTokenExpirationMonitoring();
        public virtual void Stop() => StopAccessTokenExpirationMonitoring();
        /// <summary>
        /// First asks any renewal that is already running to cancel. The delay is the token's
        /// expiry less one minute, floored at 1 ms. A token valid for ten more minutes gives 540000
        /// ms; one expiring in 30 seconds fires after 1 ms.
        /// </summary>
        protected virtual void StartAccessTokenExpirationMonitoring()
        {
            _monitorCancellation?.Cancel();

            IsAccessTokenExpirationMonitoringInterrupted = false;

            SolsaViaIdentity identity = (SolsaViaIdentity)User.Identity;
            _timer.Interval = (int)Math.Max((identity.AccessToken.ValidTo.AddMinutes(-1) - DateTime.UtcNow).TotalMilliseconds, 1);
            _timer.Start();
        }

        protected virtual void StopAccessTokenExpirationMonitoring()
        {
            _timer.Stop();
            _monitorCancellation?.Cancel();
        }

        /// <summary>
        /// Runs on a timer thread. Each run creates its own CancellationTokenSource and publishes
        /// it in _monitorCancellation, so Stop or a new Start can cancel it. Cancellation ends
        /// quietly, and any other failure sets IsAccessTokenExpirationMonitoringInterrupted. In
        /// both cases accessToken stays null and the method returns without re-arming.
        /// </summary>
        [SuppressMessage("Usage", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
        private async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            string accessToken = null;

            CancellationTokenSource monitorCancellation = _monitorCancellation = new CancellationTokenSource();
            try
            {
                SetRenewTokenFlag(true);
                accessToken = await RenewAccessTokenAsync(_monitorCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                IsAccessTokenExpirationMonitoringInterrupted = true;
            }
            finally
            {
                SetRenewTokenFlag(false);

                // Clears the shared field only if it still holds this run's source, so a newer
                // source stored in the meantime is left in place.
                if (monitorCancellation == _monitorCancellation)
                    _monitorCancellation = null;
                monitorCancellation.Dispose();
            }
            if (accessToken == null)
                return;

            SolsaViaIdentity identity = SolsaViaIdentity.Create(User.Identity.Name, accessToken);

            // Profile is carried over from the previous principal into the rebuilt one.
            User = new SolsaViaPrincipal(identity)
            {
                Profile = User.Profile,
            };

            SaveCurrentIdentity();

            StartAccessTokenExpirationMonitoring();
        }

        /// <summary>
        /// Handlers run before the timer is armed and already see the new User.
        /// </summary>
        private void RaiseAuthenticatedEvent()
        {
            Authenticated?.Invoke(this, EventArgs.Empty);

            StartAccessTokenExpirationMonitoring();
        }

        private CancellationTokenSource _monitorCancellation;
        private bool _isRenewingToken;
        private void SetRenewTokenFlag(bool flag) => _isRenewingToken = flag;

        public DateTime? LastViewedAnnouncementAtUtc { get; set; }
        public void ViewedAnnouncement()
        {
            LastViewedAnnouncementAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// True only while no view has been recorded on this instance and the user is not checked
        /// in; a null User or CheckInStatus counts as not checked in.
        /// </summary>
        public bool ShowAnnouncement()
        {
            return LastViewedAnnouncementAtUtc == null && User?.CheckInStatus?.IsCheckedIn != true;
        }
    }
}
