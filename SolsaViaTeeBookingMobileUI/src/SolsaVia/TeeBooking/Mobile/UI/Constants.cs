/*
 * Intent extra key naming the fragment type that SecondaryActivity creates.
 */
namespace SolsaVia.TeeBooking.Mobile.UI
{
    internal static class Constants
    {
        internal const string ContentFragment = "ContentFragment";
    }
}
