using Android.OS;
using AndroidX.AppCompat.App;
using Autofac;
using SolsaVia.Security;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // Base of the app's activities: gets its public service properties from the app's container.
    public class BaseActivity : AppCompatActivity
    {
        bool _isRestored;
        int _startCount;

        // True from the saving of the instance state until the activity starts again (no fragment transactions then).
        public bool HasSavedInstanceState { get; private set; }

        public bool IsConnected => App.IsConnected;

        // True while the activity is started for the first time and was not restored from a saved state.
        public bool IsFirstRun => !_isRestored && _startCount == 1;

        public ISecurityManager SecurityManager { get; set; }

        App App => (App)Application;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Services are injected before base.OnCreate, so they are already set while it runs
            // and in every later callback.
            App.Container.InjectProperties(this);

            base.OnCreate(savedInstanceState);

            _isRestored = savedInstanceState != null;
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Cleared in both OnStart and OnResume, since either can be the first callback after a
            // saved state.
            HasSavedInstanceState = false;
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            HasSavedInstanceState = true;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Counts every start: the second start after a stop gives 2, so IsFirstRun is then
            // false.
            _startCount++;
            HasSavedInstanceState = false;
            // Each OnStart calls OnActivityStarted and each OnStop calls OnActivityStopped, so the
            // calls stay paired.
            App.OnActivityStarted();
        }

        protected override void OnStop()
        {
            base.OnStop();

            App.OnActivityStopped();
        }
    }
}
