/*
 * Controls swipe-to-delete on the bookings list through ItemTouchHelper. Each constructor fills
 * one of three entry lists. GetSwipeDirs searches whichever list is set to decide whether a row
 * may be swiped, using the adapter to turn the adapter position into a position and section. While
 * a row is swiped, OnChildDraw paints a red strip with a tinted delete icon on the exposed side. A
 * completed swipe reports the adapter position through BookingEntryItemSwiped. Dragging never
 * reorders items because OnMove returns false.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.TeeBooking.Mobile.Utils;
using SolsaVia.Core.Entities;
using BookingEntry = SolsaVia.Core.Entities.BookingEntry;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    public class BookingEntryItemTouchHelperCallback : ItemTouchHelper.SimpleCallback
    {
        /// <summary>
        /// Only the list passed to the chosen constructor is non-null; the other two stay null and
        /// are skipped by the null-conditional checks in GetSwipeDirs.
        /// </summary>
        private readonly IList<AutoBookingEntry> _autoBookingEntries;
        private readonly IList<BookingEntry> _bookingEntries;
        private readonly IList<GreenFeePaymentEntry> _greenFeePaymentEntries;

        public BookingEntryItemTouchHelperCallback(IList<AutoBookingEntry> entries, int dragDirs, int swipeDirs) : base(dragDirs, swipeDirs)
        {
            this._autoBookingEntries = entries;
        }

        public BookingEntryItemTouchHelperCallback(IList<BookingEntry> entries, int dragDirs, int swipeDirs) : base(dragDirs, swipeDirs)
        {
            this._bookingEntries = entries;
        }

        public BookingEntryItemTouchHelperCallback(IList<GreenFeePaymentEntry> entries, int dragDirs, int swipeDirs) : base(dragDirs, swipeDirs)
        {
            this._greenFeePaymentEntries = entries;
        }

        public override int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            (int position, int section) = ((BookingEntryAdapter)recyclerView.GetAdapter()).GetPositionInSection(viewHolder.AdapterPosition);

            //**** ADJUST FOR NO-BOOKING ROW ****
            section += 1;
            // The section was shifted by one, so adapter section 0 matches an entry with Index 1.
            // An entry qualifies only if it is a booked, editable booking, a non-deleted, editable
            // auto booking, or a booked green fee payment. SingleOrDefault throws if two entries
            // in one list share that Index and pass the filter.
            var isEditable = _bookingEntries?.SingleOrDefault(e => e.Index == section && e.Booked)?.IsEditable == true ||
                             _autoBookingEntries?.SingleOrDefault(e => e.Index == section && !e.Deleted)?.IsEditable == true ||
                             _greenFeePaymentEntries?.SingleOrDefault(e => e.Index == section)?.Booked == true;
            // The row keeps the swipe directions given to the constructor only when its in-section
            // position equals the BookingEntry item type value and its entry qualifies; returning
            // 0 blocks swiping for every other row.
            if (position == (int)BookingEntryAdapter.ItemType.BookingEntry && isEditable)
            {
                return base.GetSwipeDirs(recyclerView, viewHolder);
            }

            return 0;
        }

        public override void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
        {
            base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);
            var itemView = viewHolder.ItemView;
            var background = new ColorDrawable(new Color(ContextCompat.GetColor(itemView.Context, Resource.Color.TransparentRed)));

            var icon = DrawableCompat.Wrap(ContextCompat.GetDrawable(itemView.Context, Resource.Drawable.ic_delete_white_24dp));
            // This is the icon's top coordinate, which centres it vertically: with Top 100, Bottom
            // 200 and a 24px icon it is 138, so the icon spans 138 to 162 around the midpoint 150.
            var iconMargin = (itemView.Top + itemView.Bottom - icon.IntrinsicHeight) / 2;
            DrawableCompat.SetTint(icon, (int) StyleUtil.GetStyleAttributeColor(itemView.Context, global::Android.Resource.Attribute.ColorForeground));
            // Positive dX means the row is dragged rightwards, exposing space on the left; the
            // background grows from the left edge by dX and the icon sits one preferred list
            // padding inside that edge.
            if (dX > 0)
            { //left
                var horizontalMargin = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, global::Android.Resource.Attribute.ListPreferredItemPaddingLeft);
                var iconHorizontalMarginLeft = itemView.Left + horizontalMargin;
                background.SetBounds(itemView.Left, itemView.Top, itemView.Left + (int)dX, itemView.Bottom);
                icon.SetBounds(iconHorizontalMarginLeft, iconMargin, iconHorizontalMarginLeft + icon.IntrinsicWidth, iconMargin + icon.IntrinsicHeight);
            }
            else if (dX < 0)
            { //right
                var horizontalMargin = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, global::Android.Resource.Attribute.ListPreferredItemPaddingRight);
                var iconHorizontalMarginRight = itemView.Right - horizontalMargin;
                // Mirrors the left case: dX is negative, so Right + dX is where the exposed strip
                // begins.
                background.SetBounds(itemView.Right + (int)dX, itemView.Top, itemView.Right, itemView.Bottom);
                icon.SetBounds(iconHorizontalMarginRight - icon.IntrinsicWidth, iconMargin, iconHorizontalMarginRight, iconMargin + icon.IntrinsicHeight);
            }

            background.Draw(c);
            icon.Draw(c);
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            return false;
        }

        public event System.EventHandler<BookingEntryItemSwipedEventArgs> BookingEntryItemSwiped;
        public event System.EventHandler<GreenFeePaymentEntryItemSwipedEventArgs> GreenFeePaymentEntryItemSwiped;

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
            // The swipe direction is not forwarded; subscribers receive only the adapter position.
            BookingEntryItemSwiped?.Invoke(this, new BookingEntryItemSwipedEventArgs(viewHolder.AdapterPosition));
        }

        public class BookingEntryItemSwipedEventArgs : System.EventArgs
        {
            public BookingEntryItemSwipedEventArgs(int adapterPosition)
            {
                AdapterPosition = adapterPosition;
            }

            public int AdapterPosition { get; }
        }

        public class GreenFeePaymentEntryItemSwipedEventArgs : System.EventArgs
        {
            public GreenFeePaymentEntryItemSwipedEventArgs(int adapterPosition)
            {
                AdapterPosition = adapterPosition;
            }

            public int AdapterPosition { get; }
        }
    }
}
