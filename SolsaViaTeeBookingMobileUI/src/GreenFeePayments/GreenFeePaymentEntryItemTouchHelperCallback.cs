/*
 * Lets a booked player's entry row be swiped sideways and paints a coloured strip with a delete
 * icon behind the finger while it moves. GetSwipeDirs checks the row's place in its section
 * through the GreenFeePaymentEntryAdapter and the booking list given at construction, so only rows
 * for booked players can be swiped. Dragging is refused. A finished swipe only raises
 * GreenFeePaymentEntryItemSwiped with the adapter position, and this class itself changes no data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    public class GreenFeePaymentEntryItemTouchHelperCallback : ItemTouchHelper.SimpleCallback
    {
        public event EventHandler<GreenFeePaymentEntryItemSwipedEventArgs> GreenFeePaymentEntryItemSwiped;

        /// <summary>
        /// The list is held as given, so bookings later added to or removed from this same list
        /// change which rows can be swiped.
        /// </summary>
        private readonly IList<GreenFeePaymentEntry> _greenFeePaymentEntries;

        public GreenFeePaymentEntryItemTouchHelperCallback(IList<GreenFeePaymentEntry> entries, int dragDirs, int swipeDirs) : base(dragDirs, swipeDirs)
        {
            _greenFeePaymentEntries = entries;
        }

        public override int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            // The cast needs the RecyclerView to use GreenFeePaymentEntryAdapter; any other
            // adapter makes it throw.
            var adapter = (GreenFeePaymentEntryAdapter)recyclerView.GetAdapter();
            var (positionInSection, section) = adapter.GetPositionInSection(viewHolder.AdapterPosition);
            // Section 0 looks up Index 1; a missing list or entry counts as not booked, and
            // duplicate indexes make SingleOrDefault throw.
            var booked = _greenFeePaymentEntries?.SingleOrDefault(x => x.Index == section + 1)?.Booked ?? false;
            // Returning 0 disables swiping for headers, footers and placeholder rows.
            return positionInSection == 1 && booked ? base.GetSwipeDirs(recyclerView, viewHolder) : 0;
        }

        public override void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
        {
            base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);

            var itemView = viewHolder.ItemView;
            var backgroundColor = new ColorDrawable(new Color(ContextCompat.GetColor(itemView.Context, Resource.Color.accentedTintColor)));
            var icon = DrawableCompat.Wrap(ContextCompat.GetDrawable(itemView.Context, Resource.Drawable.ic_delete));
            // Centres the icon vertically: with Top 100, Bottom 300 and a 24-pixel icon this gives
            // 188, so the icon spans 188 to 212.
            var iconMarginVertical = (itemView.Top + itemView.Bottom - icon.IntrinsicHeight) / 2;

            DrawableCompat.SetTint(icon, (int)StyleUtil.GetStyleAttributeColor(itemView.Context, global::Android.Resource.Attribute.TextColorPrimaryInverse));
            
            // A rightward swipe fills the strip from the left edge out to the current offset and
            // insets the icon by the theme's left list padding.
            if (dX > 0)
            {
                var iconMarginHorizontal = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, global::Android.Resource.Attribute.ListPreferredItemPaddingLeft);
                var iconLeft = itemView.Left + iconMarginHorizontal;
                backgroundColor.SetBounds(itemView.Left, itemView.Top, itemView.Left + (int)dX, itemView.Bottom);
                icon.SetBounds(iconLeft, iconMarginVertical, iconLeft + icon.IntrinsicWidth, iconMarginVertical + icon.IntrinsicHeight);
            }
            else if (dX < 0)
            {
                // A leftward swipe has a negative dX, so the strip starts at Right plus dX and the
                // icon sits inset from the right edge.
                var iconMarginHorizontal = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, global::Android.Resource.Attribute.ListPreferredItemPaddingRight);
                var iconRight = itemView.Right - iconMarginHorizontal;
                backgroundColor.SetBounds(itemView.Right + (int)dX, itemView.Top, itemView.Right, itemView.Bottom);
                icon.SetBounds(iconRight - icon.IntrinsicWidth, iconMarginVertical, iconRight, iconMarginVertical + icon.IntrinsicHeight);
            }

            backgroundColor.Draw(c);
            icon.Draw(c);
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            // Reordering by drag is never allowed.
            return false;
        }

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
            // This is the global adapter position, which also counts header and footer rows, not a
            // section number.
            GreenFeePaymentEntryItemSwiped?.Invoke(this, new GreenFeePaymentEntryItemSwipedEventArgs(viewHolder.AdapterPosition));
        }

        public class GreenFeePaymentEntryItemSwipedEventArgs : EventArgs
        {
            public GreenFeePaymentEntryItemSwipedEventArgs(int adapterPosition)
            {
                AdapterPosition = adapterPosition;
            }

            public int AdapterPosition { get; }
        }
    }
}
