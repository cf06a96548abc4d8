/*
 * Shows a dialog with a single payment card that the user can pick, or a neutral button to ask for
 * another method. Create stores the card as JSON in the arguments; OnCreateDialog rebuilds it and
 * binds it to a PaymentMethodAdapter. The two handlers are plain fields set through the fluent
 * setters after Create.
 */
using Android.App;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using System;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class PaymentMethodsDialogFragment : BaseDialogFragment
    {
        const string PaymentMethodKey = "solsavia.paymentMethod";

        Action _handler;
        Action _selectionHandler;

        public static PaymentMethodsDialogFragment Create(PaymentCard paymentMethod)
        {
            var arguments = new Bundle();
            // Serialised to a string so the card can be stored in the Bundle and read back when
            // the dialog is built.
            arguments.PutString(PaymentMethodKey, JsonConvert.SerializeObject(paymentMethod));

            // RetainInstance keeps this fragment instance, and with it the handler fields that are
            // not in the arguments, across configuration changes.
            return new PaymentMethodsDialogFragment
                       {
                           Arguments = arguments,
                           RetainInstance = true
                       };
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var paymentMethod = JsonConvert.DeserializeObject<PaymentCard>(Arguments.GetString(PaymentMethodKey));
            var adapter = new PaymentMethodAdapter(new[] {paymentMethod});
            var view = (RecyclerView) Android.Views.View.Inflate(Context, Resource.Layout.dialog_bookings_payment, null);
            // The neutral button's lambda reads _handler only when pressed, so a handler set after
            // the dialog is built is still used.
            var dialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Context)
                         .SetTitle(Resource.String.payment_method_title)
                         .SetView(view)
                         .SetNeutralButton(Resource.String.payment_method_other, (sender, e) => _handler?.Invoke())
                         .Create();

            adapter.ItemClicked += OnPaymentMethodAdapterItemClicked;

            view.SetAdapter(adapter);
            view.SetLayoutManager(new LinearLayoutManager(view.Context));

            return dialog;
        }

        public PaymentMethodsDialogFragment SetHandler(Action handler)
        {
            _handler = handler;
            return this;
        }

        public PaymentMethodsDialogFragment SetSelectionHandler(Action handler)
        {
            _selectionHandler = handler;
            return this;
        }

        void OnPaymentMethodAdapterItemClicked(object sender, PaymentMethodAdapter.ItemClickedEventArgs e)
        {
            // The dialog closes first and then the selection handler runs; the clicked card in e
            // is not passed on.
            Dismiss();
            _selectionHandler?.Invoke();
        }
    }
}
