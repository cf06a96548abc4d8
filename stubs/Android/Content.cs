// Stand-in for the Android platform, not the platform: Android.Content (contexts, intents, preferences, dialogs' interfaces).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hosting;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ClearTop = 0x04000000,
        ClearTask = 0x00008000,
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public interface IDialogInterface : IDisposable
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnCancelListener
    {
        void OnCancel(IDialogInterface dialog);
    }

    public interface IDialogInterfaceOnDismissListener
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public interface ISharedPreferences : IDisposable
    {
        ISharedPreferencesEditor Edit();
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        void Apply();
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
    }

    public class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// The context argument is ignored and ClassName is the .NET type's full name, whereas
        /// Xamarin.Android gives the name of the Java class registered for the type.
        /// </summary>
        public ComponentName(Context context, Type type)
        {
            ClassName = type.FullName;
        }

        public string ClassName { get; }
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string ConnectivityService = "connectivity";

        public virtual Context ApplicationContext => Device.Current.Application;
        public virtual Resources Resources => Device.Current.Resources;
        public virtual AssetManager Assets => Device.Current.Assets;
        public virtual string PackageName => Device.Current.PackageName;
        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Device.Current.Preferences(name);

        public virtual Java.Lang.Object GetSystemService(string name) => Device.Current.GetSystemService(this, name);

        public Android.Content.Res.TypedArray ObtainStyledAttributes(int[] attrs) => new Android.Content.Res.TypedArray(attrs);

        public virtual void StartActivity(Intent intent) => Device.Current.StartActivity(this as Android.App.Activity, intent, -1);

        public virtual void StartActivities(Intent[] intents)
        {
            foreach (var intent in intents)
            {
                StartActivity(intent);
            }
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }

        public ContextWrapper(Context baseContext)
        {
            BaseContext = baseContext;
        }

        public Context BaseContext { get; internal set; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        internal Bundle Extras = new Bundle();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context context, Type type)
        {
            ComponentType = type;
        }

        internal Type ComponentType;

        internal Intent SetComponentAction(string action)
        {
            Action = action;
            return this;
        }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component => ComponentType == null ? null : new ComponentName(null, ComponentType);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        /// <summary>
        /// The package manager is ignored and only an intent built with a type resolves, so an
        /// implicit intent such as an ActionView one gives null here even where Android would find
        /// a matching activity.
        /// </summary>
        public ComponentName ResolveActivity(PackageManager packageManager) => ComponentType != null ? Component : null;

        Intent Put(string name, object value)
        {
            Extras.Map[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, Android.OS.IParcelable value) => Put(name, value);
        public bool GetBooleanExtra(string name, bool defValue) => Extras.Read(name, defValue);
        public int GetIntExtra(string name, int defValue) => Extras.Read(name, defValue);
        public long GetLongExtra(string name, long defValue) => Extras.Read(name, defValue);
        public string GetStringExtra(string name) => Extras.Read<string>(name, null);
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.Read<Java.Lang.Object>(name, null);
        public bool HasExtra(string name) => Extras.Map.ContainsKey(name);
        public void RemoveExtra(string name) => Extras.Remove(name);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action) => Actions.Add(action);
    }

    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public class PackageManager : Java.Lang.Object
    {
        public Intent GetLaunchIntentForPackage(string packageName) => Device.Current.LaunchIntent(packageName);
    }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        public Android.Widget.Orientation Orientation { get; set; } = Android.Widget.Orientation.Portrait;
    }

    public class AssetManager : Java.Lang.Object
    {
        readonly string _folder;

        internal AssetManager(string folder)
        {
            _folder = folder;
        }

        public Stream Open(string fileName) => System.IO.File.OpenRead(Path.Combine(_folder, fileName));

    }

    public class TypedArray : Java.Lang.Object
    {
        readonly int[] _attrs;

        internal TypedArray(int[] attrs)
        {
            _attrs = attrs;
        }

        /// <summary>
        /// Every index gives a new light grey ColorDrawable, where Android returns the drawable the
        /// theme gives for that attribute.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int index) => new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.LightGray);
        public int GetColor(int index, int defValue) => Device.Current.Resources.AttributeColor(_attrs[index], defValue);
        // The device draws at one pixel a dp: the framework's list item paddings are 16dp.
        public int GetDimensionPixelSize(int index, int defValue) =>
            _attrs[index] == Android.Resource.Attribute.ListPreferredItemPaddingLeft || _attrs[index] == Android.Resource.Attribute.ListPreferredItemPaddingRight ? 16 : defValue;
        /// <summary>
        /// Recycle does nothing in this stub, while on Android the array goes back for reuse, and
        /// reading it or recycling it again afterwards throws.
        /// </summary>
        public void Recycle()
        {
        }
    }
}
