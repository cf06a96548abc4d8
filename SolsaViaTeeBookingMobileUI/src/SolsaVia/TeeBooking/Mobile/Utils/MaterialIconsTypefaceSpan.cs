using Android.Content;
using Android.Text.Style;

namespace SolsaVia.TeeBooking.Mobile.Utils
{
    // Shows an icon glyph of a text in the icon font.
    public class MaterialIconsTypefaceSpan : MetricAffectingSpan
    {
        // An icon is one glyph.
        public const int MaterialIconSpanLength = 1;

        public MaterialIconsTypefaceSpan(Context context)
        {
        }
    }
}
