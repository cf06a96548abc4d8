// Replacement of the Macaron library for running the app without Android.
using System;

namespace Macaron.Utilities
{
    public static class DateTimeExtensions
    {
        // The instant of a DateTime as a Java date; a DateTime that is not UTC is taken as local time, as Java shows dates.
        public static Java.Util.Date ToJavaDate(this DateTime dateTime)
        {
            return new Java.Util.Date(new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds());
        }
    }
}
