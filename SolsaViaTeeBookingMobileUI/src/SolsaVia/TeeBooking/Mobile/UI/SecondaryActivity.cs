/*
 * Sets up its layout, a toolbar whose home button acts as Back, and the named fragment on first
 * creation only; on re-creation the fragment manager restores the fragments itself.
 * ReplaceFragment puts each replacement on the back stack, so Back returns to the previous
 * fragment.
 */
using System;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // Hosts the fragment whose type the ContentFragment extra names; the fragments of one job share the Intent's extras.
    public class SecondaryActivity : BaseActivity
    {
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Android.Resource.Id.Home)
            {
                return base.OnOptionsItemSelected(item);
            }

            OnBackPressed();
            return true;
        }

        public void ReplaceFragment(Fragment fragment)
        {
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content, fragment).AddToBackStack(null).Commit();
        }

        protected void InitializeToolbar()
        {
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SetHomeAsCloseIndicator();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var contentFragment = Intent.GetStringExtra(Constants.ContentFragment);

            // Without the extra, the activity sets no layout and shows nothing.
            if (contentFragment == null)
            {
                return;
            }

            SetContentView(Resource.Layout.activity_secondary);
            InitializeToolbar();

            if (savedInstanceState == null)
            {
                // Type.GetType with true throws when the name cannot be resolved.
                var fragment = (Fragment)Activator.CreateInstance(Type.GetType(contentFragment, true));

                SupportFragmentManager.BeginTransaction().Add(Resource.Id.content, fragment).Commit();
            }
        }

        /// <summary>
        /// Subclasses can override this to keep the default up arrow or to use another icon.
        /// </summary>
        protected virtual void SetHomeAsCloseIndicator()
        {
            SupportActionBar.SetHomeAsUpIndicator(Android.Resource.Drawable.IcMenuCloseClearCancel);
        }
    }
}
