// Stand-in for the Android platform, not the platform: AndroidX activities, fragments, fragment manager and dialog fragments.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hosting;
using Android.OS;
using Android.Views;

namespace AndroidX.Activity
{
    public class ComponentActivity : Android.App.Activity
    {
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : AndroidX.Activity.ComponentActivity
    {
        FragmentManager _manager;

        internal int FragmentState;

        public FragmentManager SupportFragmentManager => _manager ??= new FragmentManager(this, null, FragmentState);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportFragmentManager.SetState(FragmentState = Fragment.Created);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SupportFragmentManager.SetState(FragmentState = Fragment.Started);
        }

        protected override void OnPostResume()
        {
            base.OnPostResume();
            SupportFragmentManager.SetState(FragmentState = Fragment.Resumed);
        }

        protected override void OnPause()
        {
            SupportFragmentManager.SetState(FragmentState = Fragment.Started);
            base.OnPause();
        }

        protected override void OnStop()
        {
            SupportFragmentManager.SetState(FragmentState = Fragment.ActivityCreated);
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            SupportFragmentManager.SetState(FragmentState = Fragment.Initializing);
            base.OnDestroy();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            foreach (var f in SupportFragmentManager.Active)
            {
                f.SaveState(outState);
            }
        }

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate())
            {
                base.OnBackPressed();
            }
        }

        internal override void DispatchActivityResult(Fragment fragment, int requestCode, Result resultCode, Intent data)
        {
            if (fragment != null)
            {
                fragment.OnActivityResult(requestCode, (int)resultCode, data);
            }
            else
            {
                base.DispatchActivityResult(null, requestCode, resultCode, data);
            }
        }

        internal override void DispatchPermissionsResult(Fragment fragment, int requestCode, string[] permissions, Permission[] results)
        {
            if (fragment != null)
            {
                fragment.OnRequestPermissionsResult(requestCode, permissions, results);
            }
            else
            {
                base.DispatchPermissionsResult(null, requestCode, permissions, results);
            }
        }

        internal override void FillMenu(Menu menu)
        {
            OnCreateOptionsMenu(menu);
            foreach (var f in SupportFragmentManager.MenuFragments())
            {
                f.OnCreateOptionsMenu(menu, MenuInflater);
            }

            OnPrepareOptionsMenu(menu);
        }

        internal override bool DispatchMenuItem(IMenuItem item)
        {
            return OnOptionsItemSelected(item) || SupportFragmentManager.MenuFragments().Any(f => f.OnOptionsItemSelected(item));
        }
    }

    public class Fragment : Java.Lang.Object
    {
        internal const int Initializing = 0, Created = 1, ActivityCreated = 2, Started = 3, Resumed = 4;

        internal int State;
        internal FragmentManager Manager;
        internal FragmentActivity Host;
        internal int ContainerId;
        internal bool Added;
        internal ViewGroup LayoutContainer;
        internal bool Hidden;
        internal bool Detached;
        internal bool MenuVisible = true;
        FragmentManager _child;

        public FragmentActivity Activity => Host;
        public Context Context => Host;
        public Fragment ParentFragment => Manager?.Parent;
        public FragmentManager FragmentManager => Manager;
        public FragmentManager ChildFragmentManager => _child ??= new FragmentManager(null, this, State >= ActivityCreated ? State : Initializing);
        public View View { get; internal set; }
        public Bundle Arguments { get; set; }
        public bool RetainInstance { get; set; }
        public bool HasOptionsMenu { get; set; }
        public string Tag { get; internal set; }
        public int Id => ContainerId;
        public bool IsAdded => Added && Host != null;
        public bool IsDetached => Detached;
        public bool IsHidden => Hidden;
        public bool IsVisible => IsAdded && !Hidden && View != null && View.IsShown;
        public Resources Resources => Host?.Resources ?? throw new Java.Lang.Exception("Fragment " + GetType().Name + " not attached to a context.");
        public Java.Lang.Object EnterTransition { get; set; }
        public Java.Lang.Object ExitTransition { get; set; }

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public void StartActivity(Intent intent) => Device.Current.StartActivity(Host, intent, -1);
        public void StartActivityForResult(Intent intent, int requestCode) => Device.Current.StartActivity(Host, intent, requestCode, this);
        public void RequestPermissions(string[] permissions, int requestCode) => Device.Current.RequestPermissions(Host, this, permissions, requestCode);
        public bool ShouldShowRequestPermissionRationale(string permission) => Device.Current.ShouldShowRationale(permission);

        public virtual void OnAttach(Context context)
        {
            if (context is Android.App.Activity activity)
            {
                OnAttach(activity);
            }
        }

        public virtual void OnAttach(Android.App.Activity activity)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnViewStateRestored(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnHiddenChanged(bool hidden)
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        internal void SaveState(Bundle outState)
        {
            // The fragment writes into a fresh bundle that is then dropped, and Move passes null
            // as saved state to every lifecycle call, so nothing a fragment saves ever comes back,
            // unlike AndroidX, which hands the saved bundle to OnCreate, OnCreateView and the
            // later callbacks when a fragment is recreated.
            OnSaveInstanceState(new Bundle());
            if (_child != null)
            {
                foreach (var f in _child.Active)
                {
                    f.SaveState(outState);
                }
            }
        }

        internal FragmentManager ChildIfAny => _child;

        internal virtual void AfterViewCreated(Bundle saved)
        {
        }

        internal virtual void AfterStart()
        {
        }

        internal virtual void BeforeStop()
        {
        }

        internal virtual void AfterDestroyView()
        {
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity _host;
        internal readonly Fragment Parent;
        internal FragmentActivity Host => Parent != null ? Parent.Host : _host;
        internal readonly List<Fragment> Active = new List<Fragment>();
        readonly List<FragmentTransaction> _pending = new List<FragmentTransaction>();
        readonly List<FragmentTransaction> _backStack = new List<FragmentTransaction>();
        int _state;
        bool _executing;

        internal FragmentManager(FragmentActivity host, Fragment parent, int state)
        {
            _host = host;
            Parent = parent;
            _state = state;
        }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        /// <summary>
        /// Only Active is searched, and a fragment removed onto the back stack leaves Active in
        /// Detach, so it is not found here, whereas AndroidX also finds fragments it still keeps
        /// for the back stack.
        /// </summary>
        public Fragment FindFragmentByTag(string tag) => Active.LastOrDefault(f => f.Tag == tag);

        public Fragment FindFragmentById(int id) => Active.LastOrDefault(f => f.ContainerId == id);

        internal IEnumerable<Fragment> MenuFragments()
        {
            foreach (var f in Active.Where(f => !f.Hidden && f.MenuVisible && f.State >= Fragment.Created).ToList())
            {
                if (f.HasOptionsMenu)
                {
                    yield return f;
                }

                if (f.ChildIfAny != null)
                {
                    foreach (var c in f.ChildIfAny.MenuFragments())
                    {
                        yield return c;
                    }
                }
            }
        }

        internal void Enqueue(FragmentTransaction t)
        {
            _pending.Add(t);
            Device.Current.Ui.Post(() => ExecutePendingTransactions());
        }

        public bool ExecutePendingTransactions()
        {
            if (_executing || _pending.Count == 0 || _state == Fragment.Initializing)
            {
                return false;
            }

            _executing = true;
            try
            {
                while (_pending.Count > 0)
                {
                    var t = _pending[0];
                    _pending.RemoveAt(0);
                    Run(t, false);
                }
            }
            finally
            {
                _executing = false;
            }

            return true;
        }

        internal void Run(FragmentTransaction t, bool reverse)
        {
            var ops = reverse ? Enumerable.Reverse(t.Ops).ToList() : t.Ops;
            foreach (var op in ops)
            {
                var kind = reverse ? Reverse(op.Kind) : op.Kind;
                switch (kind)
                {
                    case OpKind.Add:
                        Attach(op.Fragment, op.ContainerId, op.Tag ?? op.Fragment.Tag);
                        break;
                    case OpKind.Replace:
                        foreach (var old in Active.Where(f => f.ContainerId == op.ContainerId && f != op.Fragment).ToList())
                        {
                            op.Removed.Add(old);
                            Detach(old, t.AddToBack);
                        }

                        Attach(op.Fragment, op.ContainerId, op.Tag ?? op.Fragment.Tag);
                        break;
                    case OpKind.Unreplace:
                        Detach(op.Fragment, false);
                        foreach (var old in op.Removed)
                        {
                            Attach(old, old.ContainerId, old.Tag);
                        }

                        break;
                    case OpKind.Remove:
                        Detach(op.Fragment, t.AddToBack && !reverse);
                        break;
                    case OpKind.Show:
                    case OpKind.Hide:
                        var hide = kind == OpKind.Hide;
                        if (op.Fragment.Hidden != hide)
                        {
                            op.Fragment.Hidden = hide;
                            if (op.Fragment.View != null)
                            {
                                op.Fragment.View.Visibility = hide ? ViewStates.Gone : ViewStates.Visible;
                            }

                            op.Fragment.OnHiddenChanged(hide);
                        }

                        break;
                }
            }

            if (t.AddToBack && !reverse)
            {
                _backStack.Add(t);
            }
        }

        static OpKind Reverse(OpKind kind) => kind switch
        {
            OpKind.Add => OpKind.Remove,
            OpKind.Remove => OpKind.Add,
            OpKind.Replace => OpKind.Unreplace,
            OpKind.Show => OpKind.Hide,
            OpKind.Hide => OpKind.Show,
            _ => kind,
        };

        /// <summary>
        /// When its own back stack is empty, this stub pops the child stack of the first non-hidden
        /// fragment that has an entry; AndroidX pops a child stack only for the primary navigation
        /// fragment, and tries it before its own stack.
        /// </summary>
        public bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            if (_backStack.Count == 0)
            {
                return Active.Any(f => f.ChildIfAny != null && !f.Hidden && f.ChildIfAny.PopBackStackImmediate());
            }

            var t = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            Run(t, true);
            return true;
        }

        internal void AddInLayout(Fragment f, ViewGroup container)
        {
            f.LayoutContainer = container;
            Attach(f, container.Id, f.Tag);
        }

        void Attach(Fragment f, int containerId, string tag)
        {
            f.ContainerId = containerId;
            f.Tag = tag;
            f.Manager = this;
            f.Added = true;
            f.Detached = false;
            if (!Active.Contains(f))
            {
                Active.Add(f);
            }

            Move(f, _state);
        }

        void Detach(Fragment f, bool keep)
        {
            Move(f, keep ? Fragment.Created : Fragment.Initializing);
            Active.Remove(f);
            f.Added = false;
            f.Detached = keep;
        }

        internal void SetState(int state)
        {
            _state = state;
            if (state >= Fragment.Created)
            {
                ExecutePendingTransactions();
            }

            foreach (var f in Active.ToList())
            {
                Move(f, state);
            }

            if (state == Fragment.Initializing)
            {
                Active.Clear();
            }
        }

        internal void Move(Fragment f, int target)
        {
            while (f.State < target)
            {
                switch (f.State)
                {
                    case Fragment.Initializing:
                        f.Host = Host;
                        f.Manager = this;
                        f.OnAttach((Context)Host);
                        f.OnCreate(null);
                        f.State = Fragment.Created;
                        break;
                    case Fragment.Created:
                        var container = f.LayoutContainer ?? (f.ContainerId != 0 ? FindContainer(f.ContainerId) : null);
                        f.View = f.OnCreateView(LayoutInflater.FromContext(Host), container, null);
                        if (f.View != null)
                        {
                            if (container != null && f.View.ParentGroup == null)
                            {
                                container.AddView(f.View);
                            }

                            if (f.Hidden)
                            {
                                f.View.Visibility = ViewStates.Gone;
                            }

                            f.OnViewCreated(f.View, null);
                        }

                        f.AfterViewCreated(null);
                        f.OnActivityCreated(null);
                        f.OnViewStateRestored(null);
                        f.State = Fragment.ActivityCreated;
                        f.ChildIfAny?.SetState(Fragment.ActivityCreated);
                        break;
                    case Fragment.ActivityCreated:
                        f.OnStart();
                        f.State = Fragment.Started;
                        f.AfterStart();
                        f.ChildIfAny?.SetState(Fragment.Started);
                        break;
                    case Fragment.Started:
                        f.OnResume();
                        f.State = Fragment.Resumed;
                        f.ChildIfAny?.SetState(Fragment.Resumed);
                        break;
                }
            }

            while (f.State > target)
            {
                switch (f.State)
                {
                    case Fragment.Resumed:
                        f.ChildIfAny?.SetState(Fragment.Started);
                        f.OnPause();
                        f.State = Fragment.Started;
                        break;
                    case Fragment.Started:
                        f.ChildIfAny?.SetState(Fragment.ActivityCreated);
                        f.BeforeStop();
                        f.OnStop();
                        f.State = Fragment.ActivityCreated;
                        break;
                    case Fragment.ActivityCreated:
                        f.ChildIfAny?.SetState(Fragment.Created);
                        f.OnDestroyView();
                        f.View?.ParentGroup?.RemoveView(f.View);
                        f.View = null;
                        f.AfterDestroyView();
                        f.State = Fragment.Created;
                        break;
                    case Fragment.Created:
                        f.ChildIfAny?.SetState(Fragment.Initializing);
                        f.OnDestroy();
                        f.Host = null;
                        f.State = Fragment.Initializing;
                        break;
                }
            }
        }

        ViewGroup FindContainer(int id)
        {
            var view = Parent != null ? Parent.View?.FindViewById(id) : Host.FindViewById(id);
            return view as ViewGroup ?? throw new Java.Lang.Exception($"No view found for id 0x{id:x} ({Device.Current.Resources.Table.Name(id)}) for fragment");
        }
    }

    enum OpKind
    {
        Add,
        Replace,
        Unreplace,
        Remove,
        Show,
        Hide,
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        internal readonly List<(OpKind Kind, Fragment Fragment, int ContainerId, string Tag, List<Fragment> Removed)> Ops = new List<(OpKind, Fragment, int, string, List<Fragment>)>();
        internal bool AddToBack;
        readonly FragmentManager _manager;

        internal FragmentTransaction(FragmentManager manager)
        {
            _manager = manager;
        }

        FragmentTransaction Op(OpKind kind, Fragment f, int id = 0, string tag = null)
        {
            Ops.Add((kind, f, id, tag, new List<Fragment>()));
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag) => Op(OpKind.Add, fragment, 0, tag);
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(OpKind.Add, fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op(OpKind.Add, fragment, containerViewId, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op(OpKind.Replace, fragment, containerViewId);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Op(OpKind.Replace, fragment, containerViewId, tag);
        public FragmentTransaction Remove(Fragment fragment) => Op(OpKind.Remove, fragment, fragment.ContainerId);
        public FragmentTransaction Show(Fragment fragment) => Op(OpKind.Show, fragment);
        public FragmentTransaction Hide(Fragment fragment) => Op(OpKind.Hide, fragment);

        public FragmentTransaction AddToBackStack(string name)
        {
            AddToBack = true;
            return this;
        }

        /// <summary>
        /// Commit returns 0 even with AddToBackStack and has no check on saved state, whereas
        /// AndroidX returns the back stack entry id or a negative number, and throws when a commit
        /// comes after the activity has saved its state.
        /// </summary>
        public int Commit()
        {
            _manager.Enqueue(this);
            return 0;
        }

        internal void CommitNow()
        {
            _manager.Run(this, false);
        }
    }

    public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        bool _dismissed;

        public Dialog Dialog { get; private set; }
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Context);

        public virtual void Show(FragmentManager manager, string tag)
        {
            _dismissed = false;
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public virtual void Dismiss() => DismissInternal(false);

        void DismissInternal(bool allowStateLoss)
        {
            if (_dismissed)
            {
                return;
            }

            _dismissed = true;
            if (Dialog != null)
            {
                Dialog.Owner = null;
                Dialog.Dismiss();
            }

            if (Manager != null && Added)
            {
                Manager.BeginTransaction().Remove(this).Commit();
            }
        }

        public virtual void OnCancel(IDialogInterface dialog)
        {
        }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
            if (!_dismissed)
            {
                DismissInternal(true);
            }
        }

        /// <summary>
        /// The dialog is made only after OnCreateView and OnViewCreated have run, so Dialog is
        /// still null inside them, whereas AndroidX's DialogFragment calls OnCreateDialog before
        /// OnCreateView.
        /// </summary>
        internal override void AfterViewCreated(Bundle saved)
        {
            if (!ShowsDialog)
            {
                return;
            }

            Dialog = OnCreateDialog(saved);
            if (View != null)
            {
                View.ParentGroup?.RemoveView(View);
                Dialog.SetContentView(View);
            }

            Dialog.SetCancelable(Cancelable);
            Dialog.Owner = this;
        }

        internal override void AfterStart()
        {
            if (Dialog != null && !_dismissed)
            {
                Dialog.Show();
            }
        }

        internal override void BeforeStop() => Dialog?.Hide();

        internal override void AfterDestroyView()
        {
            if (Dialog != null)
            {
                Dialog.Owner = null;
                Dialog.Dismiss();
                Dialog = null;
            }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }

        /// <summary>
        /// The toolbar is ignored and each call makes a new ActionBar, whose Title goes only to the
        /// activity's Title; in AppCompat the toolbar becomes the action bar and shows that title.
        /// </summary>
        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar(this);
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Android.App.Activity _activity;

        internal ActionBar(Android.App.Activity activity)
        {
            _activity = activity;
        }

        internal bool HomeAsUp;

        public string Title
        {
            get => _activity.Title;
            set => _activity.Title = value;
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;

        /// <summary>
        /// The resource id is ignored and no indicator is kept.
        /// </summary>
        public void SetHomeAsUpIndicator(int resId)
        {
        }

    }

    public class AppCompatDialog : Dialog
    {
        public AppCompatDialog(Context context) : base(context)
        {
        }
    }

    public class AppCompatDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
    }

    public class AlertDialog : AppCompatDialog
    {
        internal string Message;
        internal readonly Dictionary<int, (Android.Widget.Button Button, EventHandler<DialogClickEventArgs> Handler)> Buttons = new Dictionary<int, (Android.Widget.Button, EventHandler<DialogClickEventArgs>)>();

        AlertDialog(Context context) : base(context)
        {
        }

        /// <summary>
        /// A button is found as soon as the builder has set it, while on Android GetButton gives
        /// null until the dialog has been shown.
        /// </summary>
        public Android.Widget.Button GetButton(int whichButton) => Buttons.TryGetValue(whichButton, out var b) ? b.Button : null;

        internal void Click(int which)
        {
            Buttons.TryGetValue(which, out var b);
            b.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                Context = context;
                // The one dialog is made here and Create hands back this same instance on every
                // call, so Set calls after Create still change it; AppCompat builds a new dialog
                // on each Create.
                _dialog = new AlertDialog(context);
            }

            public Context Context { get; }

            Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                var button = new Android.Widget.Button(Context) { Text = text };
                button.Click += (s, e) => _dialog.Click(which);
                _dialog.Buttons[which] = (button, handler);
                return this;
            }

            public Builder SetTitle(int titleId) => SetTitle(Context.GetString(titleId));

            public Builder SetTitle(string title)
            {
                _dialog.TitleText = title;
                return this;
            }

            public Builder SetMessage(int messageId) => SetMessage(Context.GetString(messageId));

            public Builder SetMessage(string message)
            {
                _dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                _dialog.ContentView = view;
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-1, Context.GetString(textId), handler);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-2, Context.GetString(textId), handler);
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(-3, Context.GetString(textId), handler);

            public AlertDialog Create() => _dialog;
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public Toolbar(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Title { get; set; }
    }
}
