/*
 * Each helper resolves one attribute of the context's theme through a one-entry TypedArray and
 * recycles the array. An attribute the theme does not resolve gives 0, which is a transparent
 * color or 0 pixels. Only the color helper is an extension method.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;

namespace SolsaVia.TeeBooking.Mobile.Utils
{
    // Values of the current theme's attributes.
    public static class StyleUtil
    {
        public static Color GetStyleAttributeColor(this Context context, int attr)
        {
            TypedArray attributes = context.ObtainStyledAttributes(new[] { attr });
            var color = new Color(attributes.GetColor(0, 0));
            attributes.Recycle();
            return color;
        }

        public static int GetStyleAttributeDimensionPixelSize(Context context, int attr)
        {
            TypedArray attributes = context.ObtainStyledAttributes(new[] { attr });
            int size = attributes.GetDimensionPixelSize(0, 0);
            attributes.Recycle();
            return size;
        }
    }
}
