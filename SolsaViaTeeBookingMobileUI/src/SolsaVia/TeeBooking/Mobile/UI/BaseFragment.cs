using Android.OS;
using AndroidX.Fragment.App;
using Autofac;
using SolsaVia.Security;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // Base of the app's fragments: gets its public service properties from the app's container and shows a dialog
    // that could not be shown while the activity's state was saved.
    public class BaseFragment : Fragment
    {
        bool _isRestored;
        BaseDialogFragment _pendingDialog;
        string _pendingDialogTag;
        int _startCount;

        /// <summary>
        /// True only during the first start of a fragment that was not restored; any later start
        /// makes _startCount exceed 1.
        /// </summary>
        public bool IsFirstRun => !_isRestored && _startCount == 1;

        public ISecurityManager SecurityManager { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ((App)Activity.Application).Container.InjectProperties(this);

            _isRestored = savedInstanceState != null;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Shown on resume, the point from which fragment transactions are allowed again.
            ShowPendingDialogIfAny();
        }

        public override void OnStart()
        {
            base.OnStart();

            _startCount++;
        }

        /// <summary>
        /// A second call replaces a dialog that is still pending.
        /// </summary>
        public void SetPendingDialog(BaseDialogFragment dialog, string tag)
        {
            _pendingDialog = dialog;
            _pendingDialogTag = tag;
        }

        public void ShowPendingDialogIfAny()
        {
            // With no FragmentManager the dialog stays pending for a later call.
            if (_pendingDialog == null || FragmentManager == null)
            {
                return;
            }

            _pendingDialog.Show(FragmentManager, _pendingDialogTag);
            // Cleared only after Show, so a pending dialog is shown at most once.
            _pendingDialog = null;
        }
    }
}
