/*
 * Draws the theme's list divider beneath rows in the bookings RecyclerView and reserves matching
 * space below each item. The drawable is read once in the constructor. If the theme supplies none,
 * both the offset step and the drawing step do nothing. GetItemOffsets adds the divider height
 * under every item. OnDraw paints the divider into that gap for each laid-out child except footer
 * rows and the last attached child.
 */
using System.Diagnostics;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using View = Android.Views.View;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class BookingEntryDividerItemDecoration : RecyclerView.ItemDecoration
    {
        /// <summary>
        /// Single-entry attribute array, so the divider is read at index 0 of the styled
        /// attributes.
        /// </summary>
        private static readonly int[] Attrs = new[] { global::Android.Resource.Attribute.ListDivider };

        private readonly Drawable _divider;
        /// <summary>
        /// Scratch rectangle reused for every child on each draw pass instead of allocating one per
        /// row.
        /// </summary>
        private readonly Rect _bounds = new Rect();

        public BookingEntryDividerItemDecoration(Context context)
        {
            using (var a = context.ObtainStyledAttributes(Attrs))
            {
                _divider = a.GetDrawable(0);

                if (_divider == null)
                {
                    Trace.WriteLine(
                        "@android:attr/listDivider was not set in the theme used for this ScoreDividerItemDecoration.\n                        Please set that attribute all call SetDrawable()");
                }

                a.Recycle();
            }
        }

        public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent, RecyclerView.State state)
        {
            if (_divider == null)
            {
                outRect.SetEmpty();
                return;
            }

            // Only the bottom edge gets space, so the divider sits below the row; with a 2px
            // divider each item is pushed 2px further from the next.
            outRect.Set(0, 0, 0, _divider.IntrinsicHeight);
        }

        public override void OnDraw(Canvas c, RecyclerView parent, RecyclerView.State state)
        {
            if (parent.GetLayoutManager() == null || _divider == null)
            {
                return;
            }

            DrawVertical(c, parent);
        }

        private void DrawVertical(Canvas canvas, RecyclerView parent)
        {
            canvas.Save();
            int left;
            int right;

            // Clips to the padded area when the list clips to padding, or on versions before
            // Lollipop, so dividers never paint into the padding; otherwise they span the full
            // width.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop || parent.ClipToPadding)
            {
                left = parent.PaddingLeft;
                right = parent.Width - parent.PaddingRight;
                canvas.ClipRect(left, parent.PaddingTop, right, parent.Height - parent.PaddingBottom);
            }
            else
            {
                left = 0;
                right = parent.Width;
            }
            
            RecyclerView.Adapter adapter = parent.GetAdapter();

            // Stopping at ChildCount - 1 leaves the last attached child without a divider: with 5
            // children, only children 0 to 3 get one.
            for (int i = 0, count = parent.ChildCount - 1; i < count; i++)
            {
                View child = parent.GetChildAt(i);
                int position = parent.GetChildAdapterPosition(child);

                if (adapter.GetItemViewType(position) != (int)BookingEntryAdapter.ItemType.BookingEntryFooter)
                {
                    parent.GetDecoratedBoundsWithMargins(child, _bounds);
                    // Adding TranslationY keeps the divider attached to a row while that row is
                    // animating or moved vertically.
                    int bottom = _bounds.Bottom + (int) System.Math.Round(child.TranslationY);
                    int top = bottom - _divider.IntrinsicHeight;
                    _divider.SetBounds(left, top, right, bottom);
                    _divider.Draw(canvas);
                }
            }

            canvas.Restore();
        }
    }
}
