// Stand-in for the Android platform, not the platform: AndroidX widgets (RecyclerView, ViewPager, layouts), compat classes and local broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hosting;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public const int ScrollStateIdle = 0;
        public const int ScrollStateDragging = 1;
        public const int NoPosition = -1;

        Adapter _adapter;
        LayoutManager _layoutManager;
        bool _rebuildPosted;
        internal readonly List<ViewHolder> Holders = new List<ViewHolder>();
        internal readonly List<ItemTouchHelper> TouchHelpers = new List<ItemTouchHelper>();
        readonly List<OnScrollListener> _scrollListeners = new List<OnScrollListener>();

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Always idle in this stub; the real RecyclerView reports dragging and settling while it
        /// scrolls.
        /// </summary>
        public int ScrollState => ScrollStateIdle;
        public bool NestedScrollingEnabled { get; set; } = true;
        public Adapter GetAdapter() => _adapter;

        public void SetAdapter(Adapter adapter)
        {
            _adapter?.Observers.Remove(this);
            _adapter = adapter;
            _adapter?.Observers.Add(this);
            RequestRebuild();
        }

        public LayoutManager GetLayoutManager() => _layoutManager;

        public void SetLayoutManager(LayoutManager layout)
        {
            _layoutManager = layout;
            if (layout != null)
            {
                layout.Owner = this;
            }

            RequestRebuild();
        }

        /// <summary>
        /// Ignored here, unlike the real RecyclerView, which applies each decoration's offsets and
        /// drawing.
        /// </summary>
        public void AddItemDecoration(ItemDecoration decor)
        {
        }

        public void AddOnScrollListener(OnScrollListener listener) => _scrollListeners.Add(listener);

        // The user scrolls the list down to its last row.
        internal void ScrollToEnd()
        {
            foreach (var listener in _scrollListeners.ToList())
            {
                listener.OnScrolled(this, 0, 1);
            }
        }

        public int GetChildAdapterPosition(View child) => Holders.FirstOrDefault(h => h.ItemView == child)?.Position ?? NoPosition;

        /// <summary>
        /// Gives the view's own bounds; the real method adds decoration insets and margins.
        /// </summary>
        public void GetDecoratedBoundsWithMargins(View view, Rect outBounds) => outBounds.Set(view.Left, view.Top, view.Right, view.Bottom);

        internal void RequestRebuild()
        {
            if (_rebuildPosted)
            {
                return;
            }

            _rebuildPosted = true;
            Device.Current.Ui.Post(Rebuild);
        }

        /// <summary>
        /// Every change rebuilds the whole list here, creating or reusing a holder per index and
        /// binding every item; the real RecyclerView binds only the rows on screen and recycles
        /// holders by type.
        /// </summary>
        internal void Rebuild()
        {
            _rebuildPosted = false;
            var old = Holders.ToList();
            foreach (var h in old)
            {
                h.Position = NoPosition;
            }

            Holders.Clear();
            RemoveAllViews();
            if (_adapter == null || _layoutManager == null)
            {
                return;
            }

            var count = _adapter.ItemCount;
            for (int i = 0; i < count; i++)
            {
                var type = _adapter.GetItemViewType(i);
                var holder = i < old.Count && old[i].ItemViewType == type && old[i].Owner == this && old[i].Adapter == _adapter ? old[i] : _adapter.OnCreateViewHolder(this, type);
                holder.ItemViewType = type;
                holder.Position = i;
                holder.Owner = this;
                holder.Adapter = _adapter;
                Holders.Add(holder);
                AddView(holder.ItemView);
                _adapter.OnBindViewHolder(holder, i);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Observers = new List<RecyclerView>();
            readonly List<AdapterDataObserver> _dataObservers = new List<AdapterDataObserver>();

            public abstract int ItemCount { get; }

            public virtual int GetItemViewType(int position) => 0;
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            void Changed()
            {
                foreach (var rv in Observers)
                {
                    rv.RequestRebuild();
                }
            }

            public void NotifyDataSetChanged() => Changed();
            /// <summary>
            /// A one-item change still rebuilds and rebinds all rows here, while the real adapter
            /// rebinds only that item.
            /// </summary>
            public void NotifyItemChanged(int position) => NotifyItemRangeChanged(position, 1);

            public void NotifyItemRangeChanged(int positionStart, int itemCount)
            {
                _dataObservers.ForEach(o => o.OnItemRangeChanged(positionStart, itemCount));
                Changed();
            }

            public void RegisterAdapterDataObserver(AdapterDataObserver observer) => _dataObservers.Add(observer);
            /// <summary>
            /// Inserts, removals and moves reach no data observer here, only the rebuild; the real
            /// adapter tells registered observers of each.
            /// </summary>
            public void NotifyItemInserted(int position) => Changed();
            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Changed();
            public void NotifyItemMoved(int fromPosition, int toPosition) => Changed();
        }

        // Told of the items that an adapter reports changed.
        public abstract class AdapterDataObserver : Java.Lang.Object
        {
            public virtual void OnItemRangeChanged(int positionStart, int itemCount)
            {
            }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            internal int Position = NoPosition;
            internal RecyclerView Owner;
            internal Adapter Adapter;

            protected ViewHolder(View itemView)
            {
                ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView));
            }

            public View ItemView { get; }
            public int AdapterPosition => Position;
            public int ItemViewType { get; internal set; }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView Owner;

            public int ItemCount => Owner?.GetAdapter()?.ItemCount ?? 0;
        }

        public class State : Java.Lang.Object
        {
        }

        public abstract class ItemDecoration : Java.Lang.Object
        {
            public virtual void GetItemOffsets(Rect outRect, View view, RecyclerView parent, State state)
            {
            }

            public virtual void OnDraw(Canvas c, RecyclerView parent, State state)
            {
            }
        }

        public abstract class OnScrollListener : Java.Lang.Object
        {
            public virtual void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
            }        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        public LinearLayoutManager(Context context)
        {
        }

        public LinearLayoutManager(Context context, int orientation, bool reverseLayout)
        {
            Orientation = orientation;
        }

        public int Orientation { get; set; } = Vertical;

        /// <summary>
        /// All rows count as visible in this stub, so this is the last item, or -1 when the list is
        /// empty; the real method gives the last row on screen.
        /// </summary>
        public int FindLastVisibleItemPosition() => ItemCount - 1;
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        public GridLayoutManager(Context context, int spanCount) : base(context)
        {
            SpanCount = spanCount;
        }

        public int SpanCount { get; set; }
    }

    public class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        /// <summary>
        /// Draws nothing here; the real decoration draws a divider between rows.
        /// </summary>
        public DividerItemDecoration(Context context, int orientation)
        {
        }
    }

    public class ItemTouchHelper : RecyclerView.ItemDecoration
    {
        public const int Left = 4;
        public const int Right = 8;
        public const int Start = 16;
        public const int End = 32;

        internal readonly Callback TouchCallback;

        public ItemTouchHelper(Callback callback)
        {
            TouchCallback = callback;
        }

        public void AttachToRecyclerView(RecyclerView recyclerView) => recyclerView?.TouchHelpers.Add(this);

        public abstract class Callback : Java.Lang.Object
        {
            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);

            public virtual void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
            {
            }
        }

        public abstract class SimpleCallback : Callback
        {
            readonly int _swipeDirs;

            /// <summary>
            /// Drag directions are dropped in this stub; the real callback keeps them.
            /// </summary>
            protected SimpleCallback(int dragDirs, int swipeDirs)
            {
                _swipeDirs = swipeDirs;
            }

            public virtual int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => _swipeDirs;
        }
    }
}

namespace AndroidX.ViewPager.Widget
{
    public class ViewPager : ViewGroup
    {
        PagerAdapter _adapter;
        int _current;
        internal readonly Dictionary<int, Java.Lang.Object> Pages = new Dictionary<int, Java.Lang.Object>();

        public ViewPager(Context context) : base(context)
        {
        }

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Any value is accepted here; the real ViewPager raises values below 1 to 1.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;

        public event EventHandler<PageSelectedEventArgs> PageSelected;
        public event EventHandler<PageScrolledEventArgs> PageScrolled;
        public event EventHandler<PageScrollStateChangedEventArgs> PageScrollStateChanged;

        public PagerAdapter Adapter
        {
            get => _adapter;
            set
            {
                foreach (var page in Pages)
                {
                    _adapter?.DestroyItem(this, page.Key, page.Value);
                }

                Pages.Clear();
                RemoveAllViews();
                _adapter = value;
                if (_adapter != null)
                {
                    _adapter.Pager = this;
                    _current = Math.Max(0, Math.Min(_current, _adapter.Count - 1));
                    Populate();
                }
            }
        }

        public int CurrentItem
        {
            get => _current;
            set => SetCurrentItem(value, true);
        }

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (_adapter == null)
            {
                return;
            }

            item = Math.Max(0, Math.Min(item, _adapter.Count - 1));
            if (item == _current)
            {
                return;
            }

            _current = item;
            Populate();
            // Each event fires once here with no offset, and smoothScroll is ignored; the real
            // pager animates and reports scroll progress over many calls.
            PageScrolled?.Invoke(this, new PageScrolledEventArgs(item, 0, 0));
            PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
            PageScrollStateChanged?.Invoke(this, new PageScrollStateChangedEventArgs(0));
        }

        internal void DataSetChanged()
        {
            foreach (var page in Pages.ToList())
            {
                if (_adapter.GetItemPosition(page.Value) == PagerAdapter.PositionNone || page.Key >= _adapter.Count)
                {
                    _adapter.DestroyItem(this, page.Key, page.Value);
                    Pages.Remove(page.Key);
                }
            }

            _current = Math.Max(0, Math.Min(_current, _adapter.Count - 1));
            Populate();
        }

        void Populate()
        {
            var count = _adapter.Count;
            _adapter.StartUpdate(this);
            // Pages outside the limit are never destroyed here; the real pager destroys them as
            // the current page moves.
            for (int i = Math.Max(0, _current - OffscreenPageLimit); i <= Math.Min(count - 1, _current + OffscreenPageLimit); i++)
            {
                if (!Pages.ContainsKey(i))
                {
                    Pages[i] = _adapter.InstantiateItem(this, i);
                }
            }

            if (Pages.TryGetValue(_current, out var primary))
            {
                _adapter.SetPrimaryItem(this, _current, primary);
            }

            _adapter.FinishUpdate(this);
        }

        internal View CurrentPageView()
        {
            if (_adapter == null || !Pages.TryGetValue(_current, out var page))
            {
                return null;
            }

            return page is AndroidX.Fragment.App.Fragment f ? f.View : page as View;
        }

        internal override IEnumerable<View> ScreenChildren()
        {
            var view = CurrentPageView();
            return view != null ? new[] { view } : Enumerable.Empty<View>();
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        public class PageScrolledEventArgs : EventArgs
        {
            public PageScrolledEventArgs(int position, float positionOffset, int positionOffsetPixels)
            {
                Position = position;
                PositionOffset = positionOffset;
                PositionOffsetPixels = positionOffsetPixels;
            }

            public int Position { get; }
            public float PositionOffset { get; }
            public int PositionOffsetPixels { get; }
        }

        public class PageScrollStateChangedEventArgs : EventArgs
        {
            public PageScrollStateChangedEventArgs(int state)
            {
                State = state;
            }

            public int State { get; }
        }
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1;
        public const int PositionNone = -2;

        internal ViewPager Pager;

        public abstract int Count { get; }

        public virtual bool IsViewFromObject(View view, Java.Lang.Object @object) => view == @object;

        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException("InstantiateItem");

        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
        }

        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;

        public virtual void StartUpdate(ViewGroup container)
        {
        }

        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
        }

        public virtual void FinishUpdate(ViewGroup container)
        {
        }

        public void NotifyDataSetChanged() => Pager?.DataSetChanged();
    }
}

namespace AndroidX.Fragment.App
{
    public abstract class FragmentPagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
    {
        readonly FragmentManager _manager;
        FragmentTransaction _transaction;
        Fragment _primary;

        protected FragmentPagerAdapter(FragmentManager fm)
        {
            _manager = fm;
        }

        public abstract Fragment GetItem(int position);

        public virtual long GetItemId(int position) => position;

        public override bool IsViewFromObject(View view, Java.Lang.Object @object) => ((Fragment)@object).View == view;

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            var tag = "android:switcher:" + container.Id + ":" + GetItemId(position);
            var fragment = _manager.FindFragmentByTag(tag);
            if (fragment == null)
            {
                fragment = GetItem(position);
                (_transaction ??= _manager.BeginTransaction()).Add(container.Id, fragment, tag);
            }

            // Only the current page's menu shows.
            fragment.MenuVisible = fragment == _primary;
            return fragment;
        }

        public override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            if (_primary != null)
            {
                _primary.MenuVisible = false;
            }

            _primary = (Fragment)@object;
            _primary.MenuVisible = true;
        }

        public override void FinishUpdate(ViewGroup container)
        {
            var t = _transaction;
            _transaction = null;
            t?.CommitNow();
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool Refreshing { get; set; }

        public event EventHandler Refresh;

        public void SetColorSchemeColors(params int[] colors)
        {
        }

        internal void PullToRefresh()
        {
            if (Enabled && !Refreshing)
            {
                Refreshing = true;
                Refresh?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace AndroidX.Transitions
{

    public class Visibility : Java.Lang.Object
    {
    }

    public class Slide : Visibility
    {
        public Slide()
        {
        }

        public Slide(GravityFlags slideEdge)
        {
        }

        public Slide(int slideEdge)
        {
        }
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public class ConstraintLayout : ViewGroup
    {
        public ConstraintLayout(Context context) : base(context)
        {
        }

        public ConstraintLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public abstract class ConstraintHelper : View
    {
        internal int[] ReferencedIds = new int[0];

        protected ConstraintHelper(Context context) : base(context)
        {
        }

    }

    public class Group : ConstraintHelper
    {
        public Group(Context context) : base(context)
        {
        }

        /// <summary>
        /// The attributes are ignored, so referenced ids from a layout stay empty in this stub; the
        /// real Group reads them from its attributes.
        /// </summary>
        public Group(Context context, IAttributeSet attrs) : base(context)
        {
        }

        public override ViewStates Visibility
        {
            get => base.Visibility;
            set
            {
                base.Visibility = value;
                Apply();
            }
        }

        internal void Apply()
        {
            if (ParentGroup == null)
            {
                return;
            }

            foreach (var id in ReferencedIds)
            {
                var view = ParentGroup.FindViewById(id);
                if (view != null)
                {
                    view.Visibility = base.Visibility;
                }
            }
        }
    }
}

namespace AndroidX.CoordinatorLayout.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public class Behavior : Java.Lang.Object
        {
            public Behavior()
            {
            }

            public Behavior(Context context, IAttributeSet attrs)
            {
            }

            public virtual bool LayoutDependsOn(CoordinatorLayout parent, Java.Lang.Object child, View dependency) => false;
            public virtual bool OnDependentViewChanged(CoordinatorLayout parent, Java.Lang.Object child, View dependency) => false;
        }
    }
}

namespace AndroidX.Core.Widget
{
    public class NestedScrollView : FrameLayout
    {
        public NestedScrollView(Context context) : base(context)
        {
        }

        public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace AndroidX.Core.View
{
    public static class ViewCompat
    {
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
        public static Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);
        public static Permission CheckSelfPermission(Context context, string permission) => Device.Current.CheckPermission(permission);
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId)
            {
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                _notification.AutoCancel = autoCancel;
                return this;
            }

            /// <summary>
            /// These setters store nothing in this stub; the real builder puts each value into the
            /// notification it builds.
            /// </summary>
            public Builder SetColor(int argb) => this;
            public Builder SetContentIntent(PendingIntent intent)
            {
                _notification.ContentIntent = intent;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetDefaults(int defaults) => this;
            public Builder SetLights(int argb, int onMs, int offMs) => this;
            public Builder SetPriority(int pri) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Notification Build() => _notification;
        }
    }
}

namespace AndroidX.Core.Graphics.Drawable
{
    public static class DrawableCompat
    {
        public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;

        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable?.SetTint(tint);
    }
}

namespace AndroidX.LocalBroadcastManager.Content
{
    public class LocalBroadcastManager : Java.Lang.Object
    {
        LocalBroadcastManager()
        {
        }

        /// <summary>
        /// Returns a new object on each call here, while the real GetInstance returns one shared
        /// instance; in this stub, registrations and sends all go to Device.Current.Broadcasts.
        /// </summary>
        public static LocalBroadcastManager GetInstance(Context context) => new LocalBroadcastManager();

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Device.Current.Broadcasts.Register(receiver, filter);
        public void UnregisterReceiver(BroadcastReceiver receiver) => Device.Current.Broadcasts.Unregister(receiver);
        public bool SendBroadcast(Intent intent) => Device.Current.Broadcasts.Send(intent);
    }
}
