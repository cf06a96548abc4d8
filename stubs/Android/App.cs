// Stand-in for the Android platform, not the platform: Android.App (activities, application, services, dialogs, notifications) and Android.Accounts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Hosting;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public class Application : ContextWrapper
    {
        public Application()
        {
        }

        public static Context Context => Device.Current?.Application;

        public virtual void OnCreate()
        {
        }

        public override Context ApplicationContext => this;

    }

    public class Service : ContextWrapper
    {
        public Application Application => Device.Current.Application;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : ContextThemeWrapper
    {
        internal int State;
        internal Activity Caller;
        internal AndroidX.Fragment.App.Fragment CallerFragment;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal bool NoHistory;
        internal readonly Window OwnWindow;
        string _title;

        public Activity() => OwnWindow = new Window(this);

        internal bool IsFinishing;
        internal bool IsDestroyed;

        public Intent Intent { get; set; }

        public Application Application => Device.Current.Application;
        public Window Window => OwnWindow;
        public View CurrentFocus => OwnWindow.Focused;
        public virtual MenuInflater MenuInflater => new MenuInflater(this);

        public string Title
        {
            get => _title ?? Device.Current.DefaultTitle(this);
            set => _title = value;
        }

        public void SetTitle(int titleId) => Title = GetString(titleId);

        public virtual void SetContentView(int layoutResID) => SetContentView(LayoutInflater.FromContext(this).Inflate(layoutResID, null));

        public virtual void SetContentView(View view)
        {
            OwnWindow.Content.RemoveAllViews();
            OwnWindow.Content.AddView(view);
        }

        public View FindViewById(int id) => OwnWindow.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void RunOnUiThread(Action action) => Device.Current.RunOnUiThread(action);

        public override void StartActivity(Intent intent) => Device.Current.StartActivity(this, intent, -1);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Device.Current.StartActivity(this, intent, requestCode);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish() => Device.Current.Finish(this);

        public void FinishAffinity() => Device.Current.FinishAll();

        public virtual void OnBackPressed() => Finish();

        public void RequestPermissions(string[] permissions, int requestCode) => Device.Current.RequestPermissions(this, null, permissions, requestCode);

        public bool ShouldShowRequestPermissionRationale(string permission) => Device.Current.ShouldShowRationale(permission);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        // The device builds the menu anew each time it shows the screen.
        public void InvalidateOptionsMenu()
        {
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void CallCreate(Bundle b) => OnCreate(b);
        internal void CallStart() => OnStart();
        internal void CallResume()
        {
            OnResume();
            OnPostResume();
        }

        internal void CallPause() => OnPause();
        internal void CallStop() => OnStop();
        internal void CallDestroy() => OnDestroy();
        internal void CallSaveInstanceState(Bundle b) => OnSaveInstanceState(b);
        internal virtual void DispatchActivityResult(AndroidX.Fragment.App.Fragment fragment, int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
        internal virtual void DispatchPermissionsResult(AndroidX.Fragment.App.Fragment fragment, int requestCode, string[] permissions, Permission[] results) => OnRequestPermissionsResult(requestCode, permissions, results);
        internal virtual void FillMenu(Android.Hosting.Menu menu)
        {
            OnCreateOptionsMenu(menu);
            OnPrepareOptionsMenu(menu);
        }

        internal virtual bool DispatchMenuItem(IMenuItem item) => OnOptionsItemSelected(item);
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal View ContentView;
        internal string TitleText;
        internal IDialogInterfaceOnDismissListener Owner;

        public Dialog(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The theme id is ignored in this stub, unlike Android, where the dialog is built with
        /// that theme.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context)
        {
        }

        public Context Context { get; }
        internal bool IsShowing { get; private set; }
        public Window Window { get; } = new Window();

        public bool Cancelable { get; private set; } = true;

        public void SetContentView(View view) => ContentView = view;
        public void SetCancelable(bool flag) => Cancelable = flag;

        public virtual void Show()
        {
            if (IsShowing)
            {
                return;
            }

            IsShowing = true;
            Device.Current.Dialogs.Add(this);

        }

        internal void Hide()
        {
            IsShowing = false;
            Device.Current.Dialogs.Remove(this);
        }

        public virtual void Dismiss()
        {
            var wasListed = Device.Current.Dialogs.Remove(this);
            if (!IsShowing && !wasListed)
            {
                return;
            }

            IsShowing = false;
            Owner?.OnDismiss(this);
        }

        public virtual void Cancel()
        {
            (Owner as IDialogInterfaceOnCancelListener)?.OnCancel(this);
            Dismiss();
        }
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,

    }

    public enum NotificationPriority
    {

        Default = 0,

    }

    public class Notification : Java.Lang.Object
    {
        internal string Title;
        internal string Text;
        internal PendingIntent ContentIntent;
        internal bool AutoCancel;
    }

    public class NotificationManager : Java.Lang.Object
    {
        public static NotificationManager FromContext(Context context) => new NotificationManager();

        public void Notify(int id, Notification notification) => Device.Current.Notify(id, notification);

    }

    [Flags]
    public enum PendingIntentFlags
    {

        UpdateCurrent = 0x08000000,

    }

    public class PendingIntent : Java.Lang.Object
    {
        internal Intent Intent;
        internal int RequestCode;

        // As on Android, the pending intent of a shown notification with the same request code, activity and action is
        // handed out again, and UpdateCurrent puts the new extras in it.
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // Only the content intents of notifications now shown are searched, and they are
            // matched only by request code, component type and action, unlike Android, which
            // reuses any live pending intent and also compares the intent's data, type and
            // categories.
            var shown = Device.Current.Notifications.Values.Select(n => n.ContentIntent)
                .FirstOrDefault(p => p != null && p.RequestCode == requestCode && p.Intent.ComponentType == intent.ComponentType && p.Intent.Action == intent.Action);
            if (shown == null)
            {
                return new PendingIntent { Intent = intent, RequestCode = requestCode };
            }

            if ((flags & PendingIntentFlags.UpdateCurrent) != 0)
            {
                shown.Intent.Extras = intent.Extras;
            }

            return shown;
        }
    }
}

namespace Android.Accounts
{
    public enum ErrorCode
    {
        Canceled = 4,
    }

    public class AccountAuthenticatorResponse : Java.Lang.Object
    {
        /// <summary>
        /// This method and the two below do nothing in this stub, unlike Android, where they pass
        /// the error, the continuation or the result bundle back to the caller waiting on the
        /// account manager.
        /// </summary>
        public void OnError(int errorCode, string errorMessage)
        {
        }

        public void OnRequestContinued()
        {
        }

        public void OnResult(Bundle value)
        {
        }
    }
}
