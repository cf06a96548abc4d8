using Android.OS;
using AndroidX.Fragment.App;
using Autofac;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // Base of the app's dialogs: gets its public service properties from the app's container.
    public class BaseDialogFragment : DialogFragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ((App)Activity.Application).Container.InjectProperties(this);
        }
    }
}
