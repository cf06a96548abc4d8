using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.Mobile.Helpers
{
    internal static class Intents
    {
        internal const string NavigateToBookings = IntentConstants.NavigateToBookings;
        internal const string NavigateToClubs = IntentConstants.NavigateToClubs;
    }
}
