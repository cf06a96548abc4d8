// Replacement of the Macaron library for running the app without Android.
using Android.Content;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Macaron.Widgets
{
    // A divider between the items of a list, none after the last one. Nothing is drawn here: lists are shown as text.
    public class SkippingLastDividerItemDecoration : RecyclerView.ItemDecoration
    {
        public SkippingLastDividerItemDecoration(Context context, int orientation)
        {
        }

        public SkippingLastDividerItemDecoration(Context context, Orientation orientation)
        {
        }
    }
}
