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
        EventHandler<DialogClickEventArgs> _handler;
        string _message;
        int _messageId;
        int _negativeButtonId;
        int _positiveButtonId;
        int _titleId;

        public static AlertDialogFragment Create(string message) => new AlertDialogFragment().SetMessage(message);

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);

            if (_titleId != 0)
            {
                builder.SetTitle(_titleId);
            }

            if (_messageId != 0)
            {
                builder.SetMessage(_messageId);
            }
            else if (_message != null)
            {
                builder.SetMessage(_message);
            }

            if (_positiveButtonId != 0)
            {
                builder.SetPositiveButton(_positiveButtonId, OnButtonClick);
            }

            if (_negativeButtonId != 0)
            {
                builder.SetNegativeButton(_negativeButtonId, OnButtonClick);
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
            _messageId = resId;
            return this;
        }

        public AlertDialogFragment SetMessage(string message)
        {
            _message = message;
            return this;
        }

        public AlertDialogFragment SetNegativeButton(int resId)
        {
            _negativeButtonId = resId;
            return this;
        }

        public AlertDialogFragment SetPositiveButton(int resId)
        {
            _positiveButtonId = resId;
            return this;
        }

        public AlertDialogFragment SetTitle(int resId)
        {
            _titleId = resId;
            return this;
        }

        void OnButtonClick(object sender, DialogClickEventArgs e) => _handler?.Invoke(sender, e);
    }
}
