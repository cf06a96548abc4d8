/*
 * Draws and handles swipe-to-delete on player rows in a RecyclerView round setup list.
 * GetSwipeDirs allows a swipe only for editable entries after the first in section 1. OnChildDraw
 * paints an error-colored strip with a tinted delete icon behind the row as it slides. OnSwiped
 * reports the row's adapter position through PlayerEntryItemSwiped, and OnMove rejects every drag
 * move.
 */
using System;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using ItemTouchHelper = AndroidX.RecyclerView.Widget.ItemTouchHelper;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class RoundSetupPlayerItemTouchHelperCallback : ItemTouchHelper.SimpleCallback
    {
        /// <summary>
        /// Consulted in GetSwipeDirs to check whether a given entry index may still be edited.
        /// </summary>
        private Scorecard _scorecard;

        public RoundSetupPlayerItemTouchHelperCallback(Scorecard scorecard, int dragDirs, int swipeDirs)
            : base(dragDirs, swipeDirs)
        {
            _scorecard = scorecard;
        }

        public override void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
        {
            // The base call moves the row by dX first; the background and icon are then drawn on
            // the same canvas in the area the row has left uncovered.
            base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);

            var itemView = viewHolder.ItemView;
            var background = new ColorDrawable(new Color(ContextCompat.GetColor(itemView.Context, Resource.Color.design_default_color_error)));
            var icon = DrawableCompat.Wrap(ContextCompat.GetDrawable(itemView.Context, Resource.Drawable.outline_delete_white_24));
            // Centers the icon vertically in the row, e.g. Top 100, Bottom 200, icon height 24
            // gives (300 - 24) / 2 = 138.
            var iconMarginTop = (itemView.Top + itemView.Bottom - icon.IntrinsicHeight) / 2;
            DrawableCompat.SetTint(icon, (int) StyleUtil.GetStyleAttributeColor(itemView.Context, Android.Resource.Attribute.TextColorPrimaryInverse));

            // A right swipe grows the strip from the left edge and keeps the icon at the list's
            // left padding. When dX is 0, neither branch sets bounds.
            if (dX > 0)
            {
                int iconMarginLeft = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, Android.Resource.Attribute.ListPreferredItemPaddingLeft);
                int iconLeft = itemView.Left + iconMarginLeft;
                background.SetBounds(itemView.Left, itemView.Top, itemView.Left + (int) dX, itemView.Bottom);
                icon.SetBounds(iconLeft, iconMarginTop, iconLeft + icon.IntrinsicWidth, iconMarginTop + icon.IntrinsicHeight);
            }
            else if (dX < 0)
            {
                int iconMarginRight = StyleUtil.GetStyleAttributeDimensionPixelSize(itemView.Context, Android.Resource.Attribute.ListPreferredItemPaddingRight);
                int iconRight = itemView.Right - iconMarginRight;
                // For a left swipe the strip covers the last |dX| pixels, e.g. Right 1080 and dX
                // -200 gives 880 to 1080.
                background.SetBounds(itemView.Right + (int) dX, itemView.Top, itemView.Right, itemView.Bottom);
                icon.SetBounds(iconRight - icon.IntrinsicWidth, iconMarginTop, iconRight, iconMarginTop + icon.IntrinsicHeight);
            }

            background.Draw(c);
            icon.Draw(c);
        }
        
        public override int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            var adapter = (RoundSetupAdapter) recyclerView.GetAdapter();
            var (entryIndex, section) = adapter.GetPositionInSection(viewHolder.AdapterPosition);
            // Returning 0 disables swiping for this holder, so the first entry, other sections and
            // non-editable entries cannot be swiped.
            if (section == 1 && entryIndex > 0 && _scorecard.EntryIsEditable(entryIndex))
                return base.GetSwipeDirs(recyclerView, viewHolder);
            return 0;
        }
        
        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target) => false;

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
            // Only the adapter position is passed; handlers must map it back to a section and
            // entry themselves.
            PlayerEntryItemSwiped?.Invoke(this, new PlayerEntryItemSwipedArgs(viewHolder.AdapterPosition));
        }
        
        public event EventHandler<PlayerEntryItemSwipedArgs> PlayerEntryItemSwiped;
        
        public class PlayerEntryItemSwipedArgs : EventArgs
        {
            public PlayerEntryItemSwipedArgs(int adapterPosition)
            {
                AdapterPosition = adapterPosition;
            }

            public int AdapterPosition { get; }
            public int PlayerId { get; set; }
        }
    }
}
