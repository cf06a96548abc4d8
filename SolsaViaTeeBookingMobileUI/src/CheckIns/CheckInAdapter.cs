/*
 * Declares an internal class with no members.
 */
namespace SolsaVia.TeeBooking.Mobile.UI.CheckIns
{
    class CheckInAdapter
    {
    }
}
