namespace SolsaVia.TeeBooking.Mobile.Utils
{
    internal static class Extras
    {
        internal const string ActionNavigateToBookings = IntentConstants.NavigateToBookings;
        internal const string BookingModel = IntentConstants.Booking;
        internal const string BookingStateModel = IntentConstants.BookingState;
        internal const string ClubAddressModel = IntentConstants.ClubAddress;
        internal const string Message = IntentConstants.Message;
        internal const string PlayerModel = IntentConstants.Player;
        internal const string Signature = IntentConstants.Signature;
        internal const string Url = IntentConstants.Url;
    }
}
