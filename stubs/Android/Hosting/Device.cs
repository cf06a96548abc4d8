// Stand-in for the Android platform, not the platform: the device that hosts the app (activities, dialogs, messages, settings) and runs commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Google.Android.Material.Snackbar;

namespace Android.Hosting
{
    public sealed partial class Device : IDisposable
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        const int Resumed = 3, Started = 2, Created = 1;

        readonly Dictionary<string, SharedPreferences> _preferences = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _granted = new HashSet<string>();
        readonly HashSet<string> _denied = new HashSet<string>();
        readonly List<(Type Type, bool NoHistory, string Label)> _activities = new List<(Type, bool, string)>();
        readonly List<Type> _services = new List<Type>();
        readonly Dictionary<Type, Service> _runningServices = new Dictionary<Type, Service>();
        Type _launcher;
        string _appLabel;

        internal readonly List<Activity> Activities = new List<Activity>();
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal readonly List<string> Toasts = new List<string>();
        internal readonly List<BaseTransientBottomBar> Snackbars = new List<BaseTransientBottomBar>();
        internal readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();
        internal readonly List<string> Errors = new List<string>();
        internal readonly List<string> Opened = new List<string>();
        internal readonly Broadcasts Broadcasts = new Broadcasts();
        internal View FocusedView;

        public Device(string appPath, string dataFolder = null)
        {
            AppPath = Path.GetFullPath(appPath);
            AppFolder = Path.GetDirectoryName(AppPath);
            DataFolder = Path.GetFullPath(dataFolder ?? DefaultDataFolder);
            Directory.CreateDirectory(DataFolder);
            var settingsFile = Path.Combine(DataFolder, "device.properties");
            if (File.Exists(settingsFile))
            {
                foreach (var line in File.ReadAllLines(settingsFile).Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#")))
                {
                    _settings[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }

            Ui = new UiLoop(ex => Errors.Add(Describe(ex)));
            HttpWatch.Start();
        }

        public static Device Current { get; private set; }

        public static string DefaultDataFolder => Environment.GetEnvironmentVariable("SOLSAVIA_DEVICE_DATA") is string env && env.Length > 0
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solsavia-device");

        public string AppPath { get; }
        public string AppFolder { get; }
        public string DataFolder { get; }
        public string PackageName { get; private set; }
        public Assembly AppAssembly { get; private set; }
        internal UiLoop Ui { get; }
        public int QuietMilliseconds { get; set; } = 300;
        public int MaxSettleMilliseconds { get; set; } = 15000;
        public Activity TopActivity => Activities.LastOrDefault();
        internal Application Application { get; private set; }
        internal Resources Resources { get; private set; }
        internal AssetManager Assets { get; private set; }

        public string Setting(string key, string defaultValue = null) => _settings.TryGetValue(key, out var v) ? v : defaultValue;

        public void SetSetting(string key, string value)
        {
            _settings[key] = value;
            File.WriteAllLines(Path.Combine(DataFolder, "device.properties"), _settings.Select(p => p.Key + "=" + p.Value));
        }

        public void Start()
        {
            if (Current != null && Current != this)
            {
                throw new InvalidOperationException("Another device is running in this process.");
            }

            Current = this;
            Ui.Invoke(() =>
            {
                Load();
                return 0;
            });
            Settle();
        }

        void Load()
        {
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += ResolveDependency;
            AppAssembly = Assembly.LoadFrom(AppPath);
            var manifest = XDocument.Load(Path.Combine(AppFolder, "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            Resources = new Resources(new ResourceTable(AppAssembly, Path.Combine(AppFolder, "res")));
            Assets = new AssetManager(Path.Combine(AppFolder, "Assets"));
            var application = manifest.Element("application");
            _appLabel = LayoutBuilder.Text((string)application?.Attribute(A + "label"));
            foreach (var activity in application?.Elements("activity") ?? Enumerable.Empty<XElement>())
            {
                var type = FindType((string)activity.Attribute(A + "name"));
                if (type == null)
                {
                    continue;
                }

                _activities.Add((type, (string)activity.Attribute(A + "noHistory") == "true" || type.GetCustomAttribute<ActivityAttribute>()?.NoHistory == true, LayoutBuilder.Text((string)activity.Attribute(A + "label"))));
                if (activity.Descendants("category").Any(c => (string)c.Attribute(A + "name") == "android.intent.category.LAUNCHER"))
                {
                    _launcher = type;
                }
            }

            // Activities declared by their attribute only, as the build of a real app would add them to the manifest.
            foreach (var type in AppAssembly.GetTypes().Where(t => t.GetCustomAttribute<ActivityAttribute>() != null && !_activities.Any(a => a.Type == t)))
            {
                _activities.Add((type, type.GetCustomAttribute<ActivityAttribute>().NoHistory, null));
            }

            foreach (var service in application?.Elements("service") ?? Enumerable.Empty<XElement>())
            {
                var type = FindType((string)service.Attribute(A + "name"));
                if (type != null)
                {
                    _services.Add(type);
                }
            }

            var appType = FindType((string)application?.Attribute(A + "name")) ?? AppAssembly.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
            Application = appType == null ? new Application() : (Application)Activator.CreateInstance(appType);
            Application.OnCreate();
            if (_launcher == null)
            {
                throw new InvalidOperationException("The manifest names no launcher activity.");
            }

            StartActivity(null, LaunchIntent(PackageName), -1);
        }

        Assembly ResolveDependency(System.Runtime.Loader.AssemblyLoadContext context, AssemblyName name)
        {
            var local = Path.Combine(AppFolder, name.Name + ".dll");
            return File.Exists(local) ? context.LoadFromAssemblyPath(local) : null;
        }

        Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (name.StartsWith("."))
            {
                name = PackageName + name;
            }

            var types = AppAssembly.GetTypes();
            var simple = name.Substring(name.LastIndexOf('.') + 1);
            return AppAssembly.GetType(name) ?? types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => t.Name == simple && (typeof(Context).IsAssignableFrom(t)));
        }

        internal Intent LaunchIntent(string package) => package != PackageName ? null : new Intent(Application, _launcher).SetComponentAction("android.intent.action.MAIN").AddFlags(ActivityFlags.NewTask);

        internal string DefaultTitle(Activity activity) => _activities.FirstOrDefault(a => a.Type == activity.GetType()).Label ?? _appLabel ?? activity.GetType().Name;

        internal string AppDataFolder(string name)
        {
            var path = Path.Combine(DataFolder, PackageName ?? "app", name);
            Directory.CreateDirectory(path);
            return path;
        }

        internal ISharedPreferences Preferences(string name)
        {
            lock (_preferences)
            {
                if (!_preferences.TryGetValue(name, out var prefs))
                {
                    prefs = _preferences[name] = new SharedPreferences(Path.Combine(AppDataFolder("shared_prefs"), name + ".json"));
                }

                return prefs;
            }
        }

        /// <summary>
        /// Only the input method and connectivity names give a manager here; any other name gives
        /// null, where Android returns the matching system service.
        /// </summary>
        internal Java.Lang.Object GetSystemService(Context context, string name) => name switch
        {
            Context.InputMethodService => Android.Views.InputMethods.InputMethodManager.FromContext(context),
            Context.ConnectivityService => new Android.Net.ConnectivityManager(),
            _ => null,
        };

        internal void RunOnUiThread(Action action)
        {
            if (Ui.IsUiThread)
            {
                action();
            }
            else
            {
                Ui.Post(action);
            }
        }

        internal void SetFocus(View view)
        {
            var old = FocusedView;
            if (old == view)
            {
                return;
            }

            FocusedView = view;
            old?.RaiseFocusChange(false);
            view?.RaiseFocusChange(true);
        }

        /// <summary>
        /// The fix comes from the "location" setting, or a fixed default when that is unset, not
        /// from a location provider; a value without exactly one comma gives null, and a part that
        /// is not a number makes double.Parse throw.
        /// </summary>
        internal Android.Locations.Location LastLocation()
        {
            var text = Setting("location", "-36.8485,174.7633");
            var parts = text.Split(',');
            if (parts.Length != 2)
            {
                return null;
            }

            return new Android.Locations.Location("fused")
            {
                Latitude = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Only permissions granted through RequestPermissions count, so even a normal permission,
        /// which Android grants at install, reads as denied here until it is requested.
        /// </summary>
        internal Permission CheckPermission(string permission) => _granted.Contains(permission) ? Permission.Granted : Permission.Denied;

        // As on Android, the app should explain a permission that the user has denied before.
        internal bool ShouldShowRationale(string permission) => _denied.Contains(permission) && !_granted.Contains(permission);

        /// <summary>
        /// No dialog is shown. Every requested permission is granted, or every one is denied when
        /// the "permissions" setting is "deny", and the result arrives on a later UI turn.
        /// </summary>
        internal void RequestPermissions(Activity activity, AndroidX.Fragment.App.Fragment fragment, string[] permissions, int requestCode)
        {
            Ui.Post(() =>
            {
                var grant = Setting("permissions", "grant") != "deny";
                (grant ? _granted : _denied).UnionWith(permissions);

                activity.DispatchPermissionsResult(fragment, requestCode, permissions, permissions.Select(p => grant ? Permission.Granted : Permission.Denied).ToArray());
            });
        }

        internal void Notify(int id, Notification notification) => Notifications[id] = notification;

        internal void ShowSnackbar(BaseTransientBottomBar bar)
        {
            Snackbars.Clear();
            Snackbars.Add(bar);
        }

        internal void StartActivity(Activity from, Intent intent, int requestCode, AndroidX.Fragment.App.Fragment fragment = null)
        {
            // An intent without a component class is not resolved to another app as on Android,
            // and it does not throw ActivityNotFoundException when nothing would handle it. It is
            // only recorded in Opened, and a caller waiting for a result gets Canceled with no
            // data.
            if (intent.ComponentType == null)
            {
                Opened.Add(((intent.Action ?? "") + " " + intent.Data).Trim());
                if (requestCode >= 0 && from != null)
                {
                    Ui.Post(() => from.DispatchActivityResult(fragment, requestCode, Result.Canceled, null));
                }

                return;
            }

            if (!_activities.Any(a => a.Type == intent.ComponentType))
            {
                throw new ActivityNotFoundException("Unable to find explicit activity class " + intent.ComponentType.FullName + "; have you declared this activity in your AndroidManifest.xml?");
            }

            Ui.Post(() => Launch(from, intent, requestCode, fragment));
        }

        void Launch(Activity from, Intent intent, int requestCode, AndroidX.Fragment.App.Fragment fragment)
        {
            var prev = TopActivity;
            var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
            activity.Intent = intent;
            activity.NoHistory = _activities.First(a => a.Type == activity.GetType()).NoHistory;
            if (requestCode >= 0)
            {
                activity.Caller = from;
                activity.RequestCode = requestCode;
                activity.CallerFragment = fragment;
            }

            var clear = new List<Activity>();
            if ((intent.Flags & ActivityFlags.ClearTask) != 0)
            {
                clear.AddRange(Activities);
            }
            else if ((intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                var existing = Activities.FindIndex(a => a.GetType() == intent.ComponentType);
                if (existing >= 0)
                {
                    clear.AddRange(Activities.Skip(existing));
                }
            }

            if (prev != null && prev.State == Resumed)
            {
                Lifecycle(prev, Started);
            }

            Activities.Add(activity);
            Lifecycle(activity, Resumed);
            foreach (var old in clear)
            {
                Destroy(old);
            }

            if (prev != null && Activities.Contains(prev) && prev != TopActivity)
            {
                if (prev.NoHistory)
                {
                    prev.IsFinishing = true;
                    Destroy(prev);
                }
                else
                {
                    Lifecycle(prev, Created);
                }
            }
        }

        void Lifecycle(Activity a, int target)
        {
            while (a.State < target && !a.IsDestroyed)
            {
                switch (a.State)
                {
                    // onCreate always receives a null bundle. A stopped activity that is started
                    // again gets onStart with no onRestart before it, unlike on Android.
                    case 0:
                        a.State = Created;
                        a.CallCreate(null);
                        break;
                    case Created:
                        a.State = Started;
                        a.CallStart();
                        break;
                    case Started:
                        a.State = Resumed;
                        a.CallResume();
                        break;
                }

                if (a.IsFinishing)
                {
                    return;
                }
            }

            while (a.State > target)
            {
                switch (a.State)
                {
                    case Resumed:
                        a.State = Started;
                        a.CallPause();
                        break;
                    case Started:
                        a.State = Created;
                        a.CallStop();
                        if (!a.IsFinishing)
                        {
                            // The saved state is written and then dropped, so it never reaches a
                            // later onCreate as it can on Android.
                            var state = new Bundle();
                            a.CallSaveInstanceState(state);
                        }

                        break;
                    case Created:
                        a.State = 0;
                        a.CallDestroy();
                        a.IsDestroyed = true;
                        break;
                }
            }
        }

        void Destroy(Activity a)
        {
            a.IsFinishing = true;
            Activities.Remove(a);
            Lifecycle(a, 0);
            foreach (var dialog in Dialogs.Where(d => d.Context == a).ToList())
            {
                Dialogs.Remove(dialog);
            }

            Snackbars.RemoveAll(s => ((Snackbar)s).Owner == a);
            if (FocusedView != null && FocusedView.RootView == a.Window.DecorView)
            {
                FocusedView = null;
            }
        }

        internal void Finish(Activity activity)
        {
            if (activity.IsFinishing)
            {
                return;
            }

            activity.IsFinishing = true;
            Ui.Post(() =>
            {
                if (!Activities.Contains(activity))
                {
                    return;
                }

                var wasTop = activity == TopActivity;
                if (activity.State == Resumed)
                {
                    Lifecycle(activity, Started);
                }

                Activities.Remove(activity);
                var next = TopActivity;
                if (wasTop && next != null)
                {
                    Lifecycle(next, Started);
                }

                if (activity.RequestCode >= 0 && activity.Caller != null && Activities.Contains(activity.Caller))
                {
                    activity.Caller.DispatchActivityResult(activity.CallerFragment, activity.RequestCode, activity.ResultCode, activity.ResultData);
                }

                if (wasTop && next != null && next == TopActivity)
                {
                    Lifecycle(next, Resumed);
                }

                Destroy(activity);
            });
        }

        internal void FinishAll()
        {
            foreach (var activity in Activities.ToList())
            {
                Finish(activity);
            }
        }

        /// <summary>
        /// A service is created once per type and kept. This method calls only onCreate, not
        /// onStartCommand as starting a service on Android would.
        /// </summary>
        internal Service RunService(Type type)
        {
            if (!_runningServices.TryGetValue(type, out var service))
            {
                service = _runningServices[type] = (Service)Activator.CreateInstance(type);
                service.OnCreate();
            }

            return service;
        }

        internal IEnumerable<Type> ServiceTypes => _services;

        static string Describe(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            var frame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            return ex.GetType().Name + ": " + ex.Message + (frame != null ? " (" + frame + ")" : "");
        }

        public void Settle() => Ui.WaitIdle(QuietMilliseconds, MaxSettleMilliseconds);

        public void Dispose()
        {
            try
            {
                DestroyAll();
            }
            catch (TimeoutException)
            {
            }

            Ui.Stop();
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving -= ResolveDependency;
            if (Current == this)
            {
                Current = null;
            }
        }

        void DestroyAll()
        {
            Ui.Invoke(() =>
            {
                foreach (var activity in Activities.ToList())
                {
                    try
                    {
                        Destroy(activity);
                    }
                    catch (Exception ex)
                    {
                        Errors.Add(Describe(ex));
                    }
                }

                return 0;
            });
        }
    }
}
