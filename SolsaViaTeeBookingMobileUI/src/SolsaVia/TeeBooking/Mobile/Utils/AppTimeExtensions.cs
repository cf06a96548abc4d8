using System;

namespace SolsaVia.TeeBooking.Mobile.Utils
{
    // The app shows times in the device's time zone.
    public static class AppTimeExtensions
    {
        /// <summary>
        /// An Unspecified Kind is taken as UTC here and as local below.
        /// </summary>
        public static DateTime ToAppTime(this DateTime dateTime) => dateTime.ToLocalTime();

        public static DateTime ToUniversalTimeFromAppTime(this DateTime dateTime) => dateTime.ToUniversalTime();
    }
}
