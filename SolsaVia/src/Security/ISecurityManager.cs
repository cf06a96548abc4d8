/*
 * Extends the security context with login, automatic login, logout, password change, start and
 * stop control, announcement tracking and authentication events. LoginAsync reports its outcome as
 * a LoginResult.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Security
{
    public interface ISecurityManager : ISecurityContext
    {
        Task<bool> AutoLoginAsync(CancellationToken cancellationToken);

        Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken);

        void Initialize();

        Task<LoginResult> LoginAsync(string userName, string password, CancellationToken cancellationToken);

        Task LogoutAsync();

        void NotifyLoggingOut();

        /// <summary>
        /// All three overloads take a callback. The longer ones add autoLogin and then deferLogin
        /// flags.
        /// </summary>
        void RequireLogin(Action callback);

        void RequireLogin(Action callback, bool autoLogin);

        void RequireLogin(Action callback, bool autoLogin, bool deferLogin);

        void Start();

        void Stop();

        void ViewedAnnouncement();

        bool ShowAnnouncement();

        /// <summary>
        /// Three events cover authentication changes, and Unauthenticating is kept apart from
        /// Unauthenticated.
        /// </summary>
        event EventHandler Authenticated;

        event EventHandler Unauthenticated;

        event EventHandler Unauthenticating;
    }
}
