using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Newtonsoft.Json;
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Security;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.UI.Login;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.Security
{
    // Keeps the signed-in identity (user name and access token) in the app's shared preferences.
    public class AndroidSecurityManager : SecurityManager
    {
        const string AccessTokenKey = "solsavia.accessToken";
        const string UserNameKey = "solsavia.userName";

        readonly Context _context;
        readonly List<Action> _loginCallbacks = new List<Action>();

        public AndroidSecurityManager(Context context, IAppContext appContext, IDictionary<string, string> config)
        {
            _context = context;
            AuthenticationService = new RestAuthenticationService(this, appContext, config);
            Authenticated += OnAuthenticated;
            // Signing out drops the waiting callbacks, so they never run for a later sign-in.
            Unauthenticated += (sender, e) => _loginCallbacks.Clear();
        }

        /// <summary>
        /// The same preference file that holds the device id in AndroidAppContext.
        /// </summary>
        ISharedPreferences Preferences => _context.GetSharedPreferences(_context.GetString(Resource.String.sharedPreferencesName), FileCreationMode.Private);

        public override void Initialize()
        {
            var identity = GetCurrentIdentity();

            // With no stored name and token, start with an empty principal.
            if (identity == null)
            {
                User = new SolsaViaPrincipal();
                return;
            }

            // The profile is stored apart from the identity and may be missing even when both name
            // and token exist.
            var profile = Preferences.GetString(_context.GetString(Resource.String.profileKey), null);

            User = new SolsaViaPrincipal(identity)
            {
                Profile = profile == null ? null : JsonConvert.DeserializeObject<UserProfile>(profile)
            };
        }

        public override void RequireLogin(Action callback) => RequireLogin(callback, true, false);

        public override void RequireLogin(Action callback, bool autoLogin) => RequireLogin(callback, autoLogin, false);

        // Runs the callback once signed in: renews the stored token when allowed to, otherwise asks the user to sign in
        // (at once, or with deferLogin at the next sign-in the user starts).
        public override async void RequireLogin(Action callback, bool autoLogin, bool deferLogin)
        {
            // Renewal is tried only when a token is held. A renewal that fails or throws falls
            // through to the sign-in path.
            if (autoLogin && ((SolsaViaIdentity)User.Identity).AccessToken != null)
            {
                var renewed = false;

                try
                {
                    renewed = await AutoLoginAsync(CancellationToken.None);
                }
                catch (Exception)
                {
                }

                if (renewed)
                {
                    callback();
                    return;
                }
            }

            // Waiting callbacks run in OnAuthenticated after the next sign-in. With deferLogin, no
            // screen is opened here.
            _loginCallbacks.Add(callback);

            if (!deferLogin)
            {
                // NewTask is required because _context can be the Application rather than an
                // activity.
                var intent = new Intent(_context, typeof(LoginActivity)).PutExtra(IntentConstants.Launch, false).AddFlags(ActivityFlags.NewTask);

                _context.StartActivity(intent);
            }
        }

        protected override void DeleteCurrentIdentity()
        {
            Preferences.Edit()
                .Remove(UserNameKey)
                .Remove(AccessTokenKey)
                .Remove(_context.GetString(Resource.String.profileKey))
                .Apply();
        }

        protected override SolsaViaIdentity GetCurrentIdentity()
        {
            var preferences = Preferences;
            var userName = preferences.GetString(UserNameKey, null);
            var accessToken = preferences.GetString(AccessTokenKey, null);

            return userName == null || accessToken == null ? null : SolsaViaIdentity.Create(userName, accessToken);
        }

        protected override void SaveCurrentIdentity()
        {
            var identity = (SolsaViaIdentity)User.Identity;

            // Apply writes in the background, but the in-memory preferences already hold the new
            // values.
            Preferences.Edit()
                .PutString(UserNameKey, identity.Name)
                .PutString(AccessTokenKey, identity.AccessToken.RawData)
                .Apply();
        }

        void OnAuthenticated(object sender, EventArgs e)
        {
            // Copies the list, then clears it, before running. A callback that calls RequireLogin
            // again adds to the fresh list instead of the one being iterated.
            var callbacks = _loginCallbacks.ToArray();

            _loginCallbacks.Clear();

            foreach (var callback in callbacks)
            {
                callback();
            }
        }
    }
}
