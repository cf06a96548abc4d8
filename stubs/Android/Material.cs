// Stand-in for the Android platform, not the platform: Material components (snackbar, FAB, bottom sheet, navigation, text fields).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Hosting;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.Snackbar
{
    public abstract class BaseTransientBottomBar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;

        public int Duration { get; set; }
        public bool IsShown => Device.Current.Snackbars.Contains(this);

        public virtual void Show() => Device.Current.ShowSnackbar(this);
        public virtual void Dismiss() => Device.Current.Snackbars.Remove(this);
    }

    public class Snackbar : BaseTransientBottomBar
    {
        internal string Text;
        internal string ActionText;
        internal Action<View> ActionHandler;
        internal global::Android.App.Activity Owner;

        Snackbar(View view, string text, int duration)
        {
            Text = text;
            Duration = duration;
            Owner = view?.Context as global::Android.App.Activity;
            View = new SnackbarLayout(view?.Context);
        }

        public View View { get; }

        public static Snackbar Make(View view, string text, int duration) => new Snackbar(view, text, duration);
        public static Snackbar Make(View view, Java.Lang.ICharSequence text, int duration) => new Snackbar(view, text?.ToString(), duration);
        public static Snackbar Make(View view, int resId, int duration) => new Snackbar(view, view.Context.GetString(resId), duration);

        public Snackbar SetText(string text)
        {
            Text = text;
            return this;
        }

        public Snackbar SetAction(string text, Action<View> clickHandler)
        {
            ActionText = text;
            ActionHandler = clickHandler;
            return this;
        }

        public Snackbar SetAction(int resId, Action<View> clickHandler) => SetAction(View.Context.GetString(resId), clickHandler);

        /// <summary>
        /// Both overloads ignore the color and only return the snackbar for chaining.
        /// </summary>
        public Snackbar SetActionTextColor(int color) => this;
        public Snackbar SetActionTextColor(Color color) => this;

        internal void RunAction()
        {
            Dismiss();
            ActionHandler?.Invoke(View);
        }

        public class SnackbarLayout : LinearLayout
        {
            public SnackbarLayout(Context context) : base(context)
            {
            }

            public SnackbarLayout(Context context, IAttributeSet attrs) : base(context, attrs)
            {
            }
        }
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

    }
}

namespace Google.Android.Material.BottomSheet
{
    public class BottomSheetBehavior : AndroidX.CoordinatorLayout.Widget.CoordinatorLayout.Behavior
    {
        public const int StateDragging = 1;
        public const int StateSettling = 2;
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;
        public const int StateHidden = 5;

        static readonly ConditionalWeakTable<View, BottomSheetBehavior> Behaviors = new ConditionalWeakTable<View, BottomSheetBehavior>();
        View _view;
        int _state = StateCollapsed;

        public static BottomSheetBehavior From(View view)
        {
            // Any view gets a behavior here, created on first use and reused for that view
            // afterward. The Material method throws when the view's CoordinatorLayout layout
            // params hold no BottomSheetBehavior.
            var behavior = Behaviors.GetValue(view, v => new BottomSheetBehavior());
            behavior._view = view;
            return behavior;
        }

        public bool Hideable { get; set; }

        public int State
        {
            get => _state;
            set
            {
                // The new state takes effect at once and only switches the view between Gone and
                // Visible, with no settling phase or animation; Hideable is not consulted.
                _state = value;
                _view.Visibility = value == StateHidden ? ViewStates.Gone : ViewStates.Visible;
            }
        }
    }
}

namespace Google.Android.Material.TextField
{
    public class TextInputLayout : LinearLayout
    {
        public TextInputLayout(Context context) : base(context)
        {
        }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Error { get; set; }
        public string Hint { get; set; }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    public class BottomNavigationView : FrameLayout
    {
        int _selected;

        public BottomNavigationView(Context context) : base(context)
        {
        }

        public BottomNavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public IMenu Menu { get; } = new Menu();

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public void InflateMenu(int resId) => LayoutBuilder.InflateMenu(Context, resId, (Menu)Menu);

        public int SelectedItemId
        {
            get => _selected;
            set
            {
                var item = Menu.FindItem(value);
                if (item == null || value == _selected)
                {
                    return;
                }

                _selected = value;
                NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(true, item));
            }
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }
    }
}

namespace Google.Android.Material.Tabs
{
    public class TabLayout : FrameLayout
    {
        public TabLayout(Context context) : base(context)
        {
        }

        public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
