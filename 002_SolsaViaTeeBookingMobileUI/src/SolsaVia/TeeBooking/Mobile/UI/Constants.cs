using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    internal static class Constants
    {
        internal const string AutoBooking = IntentConstants.AutoBooking;
        internal const string Club = IntentConstants.Club;
        internal const string ContentFragment = "ContentFragment";
        internal const string Date = IntentConstants.Date;
        internal const string IsMember = IntentConstants.IsMember;
        internal const string NavigateToClubs = IntentConstants.NavigateToClubs;
    }
}
