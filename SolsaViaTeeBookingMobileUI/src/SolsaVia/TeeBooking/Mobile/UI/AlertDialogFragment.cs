/*
 * Builds an AppCompat alert from values that the chainable setters store in the fragment's
 * argument bundle. OnCreateDialog reads them back each time the dialog is created and adds the
 * title, the message and each button only when it is set. Clicks of either button go through
 * OnButtonClick to the single handler, whose arguments tell the buttons apart.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // An alert with a title, a message and up to two buttons; the handler receives the clicks of both buttons.
    public class AlertDialogFragment : BaseDialogFragment
    {
        const string MessageKey = "solsavia.alert.message";
        const string MessageIdKey = "solsavia.alert.messageId";
        const string NegativeButtonIdKey = "solsavia.alert.negativeButtonId";
        const string PositiveButtonIdKey = "solsavia.alert.positiveButtonId";
        const string TitleIdKey = "solsavia.alert.titleId";

        /// <summary>
        /// Not in the bundle, so it is not among the saved arguments.
        /// </summary>
        EventHandler<DialogClickEventArgs> _handler;

        // The alert's texts and buttons are kept in the arguments and the handler in the retained instance, so that
        // the alert is shown again as it was when the activity is re-created.
        public AlertDialogFragment()
        {
            Arguments = new Bundle();
            RetainInstance = true;
        }

        /// <summary>
        /// Gives an alert with a message and neither a title nor buttons until the setters add
        /// them.
        /// </summary>
        public static AlertDialogFragment Create(string message) => new AlertDialogFragment().SetMessage(message);

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);

            // GetInt returns 0 for a missing key, so 0 means unset and resource id 0 cannot be
            // used.
            if (Arguments.GetInt(TitleIdKey) != 0)
            {
                builder.SetTitle(Arguments.GetInt(TitleIdKey));
            }

            // A message resource id wins; a string message that is also set is then ignored.
            if (Arguments.GetInt(MessageIdKey) != 0)
            {
                builder.SetMessage(Arguments.GetInt(MessageIdKey));
            }
            else if (Arguments.GetString(MessageKey) != null)
            {
                builder.SetMessage(Arguments.GetString(MessageKey));
            }

            if (Arguments.GetInt(PositiveButtonIdKey) != 0)
            {
                builder.SetPositiveButton(Arguments.GetInt(PositiveButtonIdKey), OnButtonClick);
            }

            if (Arguments.GetInt(NegativeButtonIdKey) != 0)
            {
                builder.SetNegativeButton(Arguments.GetInt(NegativeButtonIdKey), OnButtonClick);
            }

            return builder.Create();
        }

        public AlertDialogFragment SetHandler(EventHandler<DialogClickEventArgs> handler)
        {
            _handler = handler;
            return this;
        }

        public AlertDialogFragment SetMessage(int resId)
        {
            Arguments.PutInt(MessageIdKey, resId);
            return this;
        }

        public AlertDialogFragment SetMessage(string message)
        {
            Arguments.PutString(MessageKey, message);
            return this;
        }

        public AlertDialogFragment SetNegativeButton(int resId)
        {
            Arguments.PutInt(NegativeButtonIdKey, resId);
            return this;
        }

        public AlertDialogFragment SetPositiveButton(int resId)
        {
            Arguments.PutInt(PositiveButtonIdKey, resId);
            return this;
        }

        public AlertDialogFragment SetTitle(int resId)
        {
            Arguments.PutInt(TitleIdKey, resId);
            return this;
        }

        /// <summary>
        /// A click before SetHandler, or with a null handler, calls nothing here.
        /// </summary>
        void OnButtonClick(object sender, DialogClickEventArgs e) => _handler?.Invoke(sender, e);
    }
}
