/*
 * Starts the app: it reads the settings.json asset into a string dictionary and builds the Autofac
 * container with the app context, the security manager and the REST services. It then starts
 * connectivity tracking. The security manager is created before the container is built and
 * initialized after it. IsConnected follows a network callback, and IsInForeground follows a count
 * of started activities.
 */
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Net;
using Autofac;
using Newtonsoft.Json;
using SolsaVia.Core;
using SolsaVia.Security;
using SolsaVia.Services;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.Net;
using SolsaVia.TeeBooking.Mobile.Security;

namespace SolsaVia.TeeBooking.Mobile
{
    public class App : Application
    {
        const string SettingsAsset = "settings.json";

        ConnectivityManager _connectivityManager;
        int _startedActivities;

        public IContainer Container { get; private set; }

        public bool IsConnected { get; private set; }

        public bool IsInForeground => _startedActivities > 0;

        public override void OnCreate()
        {
            base.OnCreate();

            IDictionary<string, string> settings;

            using (var reader = new StreamReader(Assets.Open(SettingsAsset)))
            {
                // The asset must be a flat JSON object of string values. The same dictionary goes
                // to the security manager and into the container.
                settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
            }

            var appContext = new AndroidAppContext(this);
            var securityManager = new AndroidSecurityManager(this, appContext, settings);

            var builder = new ContainerBuilder();
            builder.RegisterInstance(settings);
            builder.RegisterInstance<IAppContext>(appContext);
            // One instance serves both interfaces.
            builder.RegisterInstance(securityManager).As<ISecurityManager>().As<ISecurityContext>();
            // SingleInstance makes each REST service a single shared instance per container.
            builder.RegisterType<RestAccountService>().As<IAccountService>().SingleInstance();
            builder.RegisterType<RestMessageService>().As<IMessageService>().SingleInstance();
            builder.RegisterType<RestMyGolfService>().As<IMyGolfService>().SingleInstance();
            builder.RegisterType<RestRegistrationService>().As<IRegistrationService>().SingleInstance();
            builder.RegisterType<RestScorecardService>().As<IScorecardService>().SingleInstance();
            builder.RegisterType<RestTeeBookingService>().As<ITeeBookingService>().SingleInstance();
            builder.RegisterType<RestUserService>().As<IUserService>().SingleInstance();
            Container = builder.Build();

            securityManager.Initialize();

            _connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            _connectivityManager.RegisterNetworkCallback(ConnectivityChangeCallback.CreateRequest(), new ConnectivityChangeCallback(UpdateIsConnected));
            // The callback reports only later changes, so the current state is read once here.
            UpdateIsConnected();
        }

        /// <summary>
        /// Activities report start and stop here, and the app counts as in the foreground while the
        /// count is above 0. For example, when A opens B the count goes 1, 2, then 1 after A stops.
        /// </summary>
        internal void OnActivityStarted() => _startedActivities++;

        internal void OnActivityStopped() => _startedActivities--;

        /// <summary>
        /// Any active default network counts as connected; its capabilities are not checked.
        /// </summary>
        void UpdateIsConnected() => IsConnected = _connectivityManager.ActiveNetwork != null;
    }
}
