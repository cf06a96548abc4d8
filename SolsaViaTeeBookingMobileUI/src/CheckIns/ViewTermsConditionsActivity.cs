/*
 * Shows the terms and conditions screen inside the secondary activity's toolbar.
 */
using Android.App;
using Android.OS;

namespace SolsaVia.TeeBooking.Mobile.UI.CheckIns
{
    // The terms of the visitor register that a check-in agrees to.
    [Activity(Theme = "@style/Theme.TeeBooking")]
    public class ViewTermsConditionsActivity : SecondaryActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_terms_conditions);
            SetTitle(Resource.String.checkIn_terms);

            InitializeToolbar();
        }

        /// <summary>
        /// Left empty, so none of SecondaryActivity's version runs for this screen.
        /// </summary>
        protected override void SetHomeAsCloseIndicator()
        {
        }
    }
}
