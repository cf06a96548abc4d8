/*
 * Builds a dialog for entering a new player's first and last name, gender and optional handicap
 * index. When OK is pressed, it hands the resulting Player to the callback registered with
 * SetHandler. The handicap field is validated on every edit, which shows an error on its input
 * layout and disables OK while the text is invalid.
 */
using System;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.Core.Widget;

using Autofac;

using SolsaVia.Core.Entities;

using Google.Android.Material.TextField;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Math = System.Math;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class NewPlayerDialogFragment : BaseDialogFragment
    {
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var contentView = View.Inflate(Context, Resource.Layout.fragment_new_player_inner, null);

            var dialog = new AlertDialog.Builder(Context)
                .SetTitle(Resource.String.text_button_new_player)
                .SetView(contentView)
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .SetPositiveButton(Android.Resource.String.Ok, OnPositiveButtonClick)
                .Create();

            // Spinner order matters: position 0 is taken as male and any other position as female
            // when the player is built.
            var genderAdapter = ArrayAdapter.CreateFromResource(Context, Resource.Array.gender_options, Android.Resource.Layout.SimpleSpinnerItem);
            genderAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

            _firstNameEditText = contentView.FindViewById<EditText>(Resource.Id.firstNameText);
            _firstNameEditText.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                {
                    // Keeps the soft keyboard shown once the first name field gains focus.
                    dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                }
            };
            _genderSpinner = contentView.FindViewById<Spinner>(Resource.Id.genderSpinner);
            _genderSpinner.Adapter = genderAdapter;
            _handicapEditText = contentView.FindViewById<EditText>(Resource.Id.handicapText);
            _handicapEditText.AfterTextChanged += (sender, e) =>
            {
                // OK starts enabled and is re-evaluated only after a handicap edit; an empty field
                // counts as valid.
                dialog.GetButton((int)DialogButtonType.Positive).Enabled = ValidateHandicapIndex(out _);
            };
            _handicapLayout = contentView.FindViewById<TextInputLayout>(Resource.Id.handicapLayout);
            _lastNameEditText = contentView.FindViewById<EditText>(Resource.Id.lastNameText);

            return dialog;
        }

        private void OnPositiveButtonClick(object sender, EventArgs e)
        {
            // The result is ignored because OK is disabled while the field is invalid; an empty or
            // unparsable value yields a null handicap.
            _ = ValidateHandicapIndex(out float? handicapIndex);

            // When both names are blank the player gets the ad hoc booking name; otherwise Name
            // stays null.
            var player = new Player
            {
                FirstName = _firstNameEditText.Text,
                HandicapIndex = handicapIndex,
                IsBookable = true,
                Gender = _genderSpinner.SelectedItemPosition == 0 ? Gender.Male : Gender.Female,
                LastName = _lastNameEditText.Text,
                Name = string.IsNullOrWhiteSpace(_firstNameEditText.Text) && string.IsNullOrWhiteSpace(_lastNameEditText.Text) ? GetString(Resource.String.text_booking_ad_hoc) : null,
            };

            // Without a registered handler the player is discarded.
            _handler?.Invoke(player);
        }

        /// <summary>
        /// Returns this so the handler can be set in the same expression that creates the fragment.
        /// </summary>
        public NewPlayerDialogFragment SetHandler(Action<Player> handler)
        {
            _handler = handler;
            return this;
        }

        private bool ValidateHandicapIndex(out float? handicapIndex)
        {
            var valid = false;

            if (string.IsNullOrWhiteSpace(_handicapEditText.Text))
            {
                handicapIndex = null;
                valid = true;
            }
            else
            {
                // Parsing uses the invariant culture without thousands separators, so "12.5"
                // parses while "12,5" fails and counts as invalid.
                if (float.TryParse(_handicapEditText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    handicapIndex = value;
                    // Only an upper bound is enforced: 54.4 passes, 54.5 fails.
                    valid = value <= 54.4f;
                }
                else
                {
                    handicapIndex = null;
                }
            }

            // Every call, including the one from the OK click, updates the error text shown under
            // the field.
            _handicapLayout.Error = valid ? null : GetString(Resource.String.message_profile_handicap_index_out_of_range);

            return valid;
        }

        private EditText _firstNameEditText;
        private Spinner _genderSpinner;
        private EditText _handicapEditText;
        private TextInputLayout _handicapLayout;
        private Action<Player> _handler;
        private EditText _lastNameEditText;
    }
}
