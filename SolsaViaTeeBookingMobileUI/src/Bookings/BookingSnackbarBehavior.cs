/*
 * Keeps the view it is attached to clear of a snackbar inside a CoordinatorLayout. It first
 * records the view's bottom padding, then sets the bottom padding to that value plus the part of
 * the snackbar that is currently on screen.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.Core.View;
using CoordinatorLayout = AndroidX.CoordinatorLayout.Widget.CoordinatorLayout;
using Google.Android.Material.Snackbar;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    /// <summary>
    /// Adds bottom padding to the child so that its content stays above
    /// a snackbar while the snackbar is shown.
    /// <para/>
    /// http://stackoverflow.com/questions/27640377/android-snackbar-on-top-of-fab
    /// </summary>
    public class BookingSnackbarBehavior : CoordinatorLayout.Behavior
    {
        /// <summary>
        /// The child's bottom padding before any snackbar adjustment. It is recorded once and then
        /// used as the base for every later padding change.
        /// </summary>
        private int? _originalPaddingBottom;

        public BookingSnackbarBehavior()
        {
        }

        public BookingSnackbarBehavior(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public override bool LayoutDependsOn(CoordinatorLayout parent, Java.Lang.Object child, View dependency)
        {
            var result =
                dependency is Snackbar.SnackbarLayout;

            // The padding is captured only the first time a snackbar is seen, so the value already
            // raised for the snackbar is never stored as the original.
            if (dependency is Snackbar.SnackbarLayout && !_originalPaddingBottom.HasValue)
            {
                _originalPaddingBottom = ((View) child).PaddingBottom;
            }

            return result;
        }

        public override bool OnDependentViewChanged(CoordinatorLayout parent, Java.Lang.Object child, View dependency)
        {
            View childView = (View) child;
            // Height minus translation gives the part of the snackbar that is on screen. For
            // example, height 48 with TranslationY 48 gives 0 while it slides in, and TranslationY
            // 0 gives 48.
            int dependencyBottom = (int) Math.Round(dependency.Height - dependency.TranslationY);

            // If no snackbar was seen yet, GetValueOrDefault falls back to 0, so the padding
            // becomes just the snackbar's on-screen height.
            childView.SetPadding(
                childView.PaddingLeft, childView.PaddingTop, childView.PaddingRight,
                _originalPaddingBottom.GetValueOrDefault() + dependencyBottom);
            return true;
        }
    }

}
