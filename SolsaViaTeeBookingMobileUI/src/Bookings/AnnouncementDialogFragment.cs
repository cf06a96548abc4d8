/*
 * Shows a modal alert that asks whether the user will check in at a golf club on arrival or is
 * only using the app. OnCreateDialog builds the dialog from a layout, fills its two texts and
 * wires two buttons to click handlers. A caller supplies a callback through SetHandler, and the
 * buttons report to it: true for check-in, false for continuing without it.
 */
using System;
using Android.OS;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Graphics;
using AndroidX.ViewPager.Widget;
using Android.Content;
using Google.Android.Material.Tabs;
using Android.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class AnnouncementDialogFragment : BaseDialogFragment
    {
        private TextView _primaryText;
        private TextView _secondaryText;
        private Button _checkInButton;
        private Button _continueButton;

        /// <summary>
        /// Receives the user's choice. It stays null until SetHandler is called, and until then
        /// button clicks do nothing.
        /// </summary>
        private Action<bool> _handler;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var view = View.Inflate(Context, Resource.Layout.AnnouncementDialog, null);
            var builder = new AlertDialog.Builder(Context)
                        .SetTitle(Resource.String.announcement_prompt_title)
                        .SetView(view);

            var announcement = Resources.GetStringArray(Resource.Array.announcement);
            var messageCollection = Java.Lang.Object.FromArray(announcement);

            _primaryText = view.FindViewById<TextView>(Resource.Id.AnnouncementPrimaryText);
            // Text set here replaces any text the layout gives this view.
            _primaryText.Text = "To operate safely within public health guidelines, we require you to check-in and register your details upon arrival on-site at a golf club.\n\nThis conforms with the guidelines set by government in response to COVID-19. Keep safe, stay healthy.";

            _secondaryText = view.FindViewById<TextView>(Resource.Id.AnnouncementSecondaryText);
            _secondaryText.Text = "I am not visiting a golf club, I am just using the app.";

            // The check-in button is the view with id SaveButton, and its click reports true.
            _checkInButton = view.FindViewById<Button>(Resource.Id.SaveButton);
            _checkInButton.Click +=  OnCheckInButtonClick;

            _continueButton = view.FindViewById<Button>(Resource.Id.ContinueButton);
            _continueButton.Click += OnContinueButtonClick;


            return builder.Create();
        }

        private void OnPositiveButtonClick(object sender, EventArgs e)
        {
            _handler?.Invoke(true);
        }

        private void OnCheckInButtonClick(object sender, EventArgs e)
        {
            _handler?.Invoke(true);
        }
        private void OnContinueButtonClick(object sender, EventArgs e)
        {
            _handler?.Invoke(false);
        }

        /// <summary>
        /// Replaces any earlier callback and returns this instance, so it can be chained as new
        /// AnnouncementDialogFragment().SetHandler(...).
        /// </summary>
        public AnnouncementDialogFragment SetHandler(Action<bool> handler)
        {
            _handler = handler;
            return this;
        }
    }
}
