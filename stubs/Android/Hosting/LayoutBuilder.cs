// Stand-in for the Android platform, not the platform: builds views and menus from the app's layout and menu XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Hosting
{
    static class LayoutBuilder
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static readonly XNamespace App = "http://schemas.android.com/apk/res-auto";
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(ResourceTable, int), XDocument> Documents = new Dictionary<(ResourceTable, int), XDocument>();

        static XDocument Load(int resource, string kind)
        {
            var table = Device.Current.Resources.Table;
            lock (Documents)
            {
                if (!Documents.TryGetValue((table, resource), out var doc))
                {
                    doc = Documents[(table, resource)] = XDocument.Load(table.LayoutFile(resource, kind));
                }

                return doc;
            }
        }

        internal static View Inflate(Context context, int resource, ViewGroup root, bool attach)
        {
            View view;
            // These three framework layouts become a bare TextView with id Text1, unlike Android,
            // which inflates them from its own XML with their padding and text appearance.
            if (resource == Android.Resource.Layout.SimpleSpinnerItem || resource == Android.Resource.Layout.SimpleSpinnerDropDownItem || resource == Android.Resource.Layout.SimpleListItem1)
            {
                view = new TextView(context) { Id = Android.Resource.Id.Text1 };
            }
            else
            {
                var doc = Load(resource, "layout");
                // A merge root adds its children to root whatever attach is, unlike Android, which
                // throws InflateException for merge when root is null or attach is false.
                if (doc.Root.Name.LocalName == "merge")
                {
                    foreach (var e in doc.Root.Elements())
                    {
                        root.AddView(Build(e, context, root));
                    }

                    return root;
                }

                view = Build(doc.Root, context, root);
            }

            if (root != null && attach)
            {
                root.AddView(view);
                return root;
            }

            return view;
        }

        public static IEnumerable<View> Descendants(View view)
        {
            foreach (var child in (view as ViewGroup)?.Children.ToList() ?? new List<View>())
            {
                yield return child;
                foreach (var d in Descendants(child))
                {
                    yield return d;
                }
            }
        }

        internal static string TextOf(View view)
        {
            if (view == null)
            {
                return "";
            }

            if (view is TextView t)
            {
                return t.DescribeText();
            }

            return string.Join(" | ", Descendants(view).Where(v => v.IsShown).OfType<TextView>().Select(v => v.DescribeText()).Where(s => !string.IsNullOrEmpty(s)));
        }

        static string Attr(XElement e, string name) => (string)e.Attribute(A + name) ?? (string)e.Attribute(App + name);

        static int Id(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            if (value.StartsWith("@android:id/"))
            {
                var name = value.Substring(12).Replace("_", "");
                var field = typeof(Android.Resource.Id).GetFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                return field != null ? (int)field.GetValue(null) : Device.Current.Resources.Table.Id("id", "android_" + name);
            }

            var slash = value.IndexOf('/');
            return Device.Current.Resources.Table.Id("id", slash >= 0 ? value.Substring(slash + 1) : value);
        }

        internal static string Text(string value)
        {
            if (value == null)
            {
                return null;
            }

            return value.StartsWith("@") ? Device.Current.Resources.Table.Reference(value) : value.Replace("\\n", "\n").Replace("\\'", "'");
        }

        static Type Resolve(string name)
        {
            lock (Types)
            {
                if (Types.TryGetValue(name, out var cached))
                {
                    return cached;
                }

                var assemblies = new List<Assembly> { typeof(View).Assembly };
                var app = Device.Current.AppAssembly;
                if (app != null)
                {
                    assemblies.Add(app);
                    foreach (var reference in app.GetReferencedAssemblies())
                    {
                        try
                        {
                            assemblies.Add(Assembly.Load(reference));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                var views = assemblies.Distinct().SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        return ex.Types.Where(t => t != null);
                    }
                }).Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract).ToList();
                var qualified = name.StartsWith("com.") ? name.Substring(4) : name;
                var type = views.FirstOrDefault(t => string.Equals(t.FullName, qualified, StringComparison.OrdinalIgnoreCase));
                if (type == null && !name.Contains('.'))
                {
                    type = new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null);
                }

                type ??= views.FirstOrDefault(t => string.Equals(t.Name, name.Substring(name.LastIndexOf('.') + 1), StringComparison.OrdinalIgnoreCase));
                Types[name] = type;
                return type;
            }
        }

        static View Create(Type type, Context context)
        {
            var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(Android.Util.IAttributeSet) });
            if (withAttrs != null)
            {
                // The attribute set is passed as null, unlike Android, which hands the view its
                // parsed XML attributes, so only what ApplyCommon and Apply read takes effect.
                return (View)withAttrs.Invoke(new object[] { context, null });
            }

            return (View)Activator.CreateInstance(type, context);
        }

        static View Build(XElement e, Context context, ViewGroup parent)
        {
            var name = e.Name.LocalName;
            if (name == "include")
            {
                var layout = (string)e.Attribute("layout");
                // Only id and visibility on the include tag carry over, unlike Android, which also
                // applies its layout_ attributes and merges an included merge layout into the
                // parent.
                var included = Inflate(context, Device.Current.Resources.Table.Id("layout", layout.Substring(layout.IndexOf('/') + 1)), null, false);
                ApplyCommon(e, included);
                return included;
            }

            if (name == "fragment" || name == "androidx.fragment.app.FragmentContainerView" && (Attr(e, "name") ?? (string)e.Attribute("class")) != null)
            {
                return BuildFragment(e, context);
            }

            if (name == "view")
            {
                name = (string)e.Attribute("class");
            }

            var type = Resolve(name);
            View view;
            if (type != null)
            {
                view = Create(type, context);
            }
            else
            {
                // An unresolved tag becomes a stock widget picked by the name's ending, unlike
                // Android, which throws InflateException when the class cannot be found.
                var simple = name.Substring(name.LastIndexOf('.') + 1);
                view = simple.EndsWith("EditText") ? new EditText(context) : simple.EndsWith("TextView") ? new TextView(context)
                    : simple.EndsWith("CheckBox") || simple.EndsWith("Switch") ? new Switch(context) : simple.EndsWith("Button") ? new Button(context)
                    : simple.EndsWith("ImageView") ? new ImageView(context) : e.HasElements || simple.EndsWith("Layout") ? new FrameLayout(context) : new View(context);
                view.Kind = simple;
            }

            ApplyCommon(e, view);
            Apply(e, view);
            if (view is ViewGroup group)
            {
                foreach (var child in e.Elements())
                {
                    // Dropped here, unlike Android, which gives focus to the parent view.
                    if (child.Name.LocalName == "requestFocus")
                    {
                        continue;
                    }

                    group.AddView(Build(child, context, group));
                }
            }

            Finish(e, view);
            return view;
        }

        static View BuildFragment(XElement e, Context context)
        {
            var className = Attr(e, "name") ?? (string)e.Attribute("class");
            var container = new FrameLayout(context);
            ApplyCommon(e, container);
            var activity = context as AndroidX.Fragment.App.FragmentActivity;
            var type = Resolve(className) ?? FindFragmentType(className);
            if (activity != null && type != null)
            {
                var fragment = (AndroidX.Fragment.App.Fragment)Activator.CreateInstance(type);
                fragment.Tag = Attr(e, "tag");
                activity.SupportFragmentManager.AddInLayout(fragment, container);
            }

            return container;
        }

        static Type FindFragmentType(string className)
        {
            var short1 = className.Substring(className.LastIndexOf('.') + 1);
            return new[] { typeof(View).Assembly, Device.Current.AppAssembly }.Where(a => a != null).SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => typeof(AndroidX.Fragment.App.Fragment).IsAssignableFrom(t) && (string.Equals(t.FullName, className, StringComparison.OrdinalIgnoreCase) || t.Name == short1));
        }

        static void ApplyCommon(XElement e, View view)
        {
            var id = Attr(e, "id");
            if (id != null)
            {
                view.Id = Id(id);
            }

            switch (Attr(e, "visibility"))
            {
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
                case "visible":
                    view.Visibility = ViewStates.Visible;
                    break;
            }
        }

        static void Apply(XElement e, View view)
        {
            if (Attr(e, "enabled") == "false")
            {
                view.Enabled = false;
            }

            if (Attr(e, "clickable") == "true")
            {
                view.Clickable = true;
            }

            view.ContentDescription = Text(Attr(e, "contentDescription"));
            if (Attr(e, "background") != null)
            {
                // Any background value gives an empty Drawable, unlike Android, which resolves the
                // referenced drawable or colour.
                view.Background = new Android.Graphics.Drawables.Drawable();
            }

            if (view is TextView text)
            {
                var value = Text(Attr(e, "text"));
                if (value != null)
                {
                    text.Text = value;
                }

                text.Hint = Text(Attr(e, "hint"));
                var inputType = Attr(e, "inputType") ?? "";
                // Only a password type is recognised, and always as a text password, unlike
                // Android, which sets the exact input type given.
                if (inputType.Contains("Password"))
                {
                    text.InputType |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
                }

                var ime = Attr(e, "imeOptions") ?? "";
                text.ImeOptions = ime.Contains("actionDone") ? Android.Views.InputMethods.ImeAction.Done : ime.Contains("actionNext") ? Android.Views.InputMethods.ImeAction.Next
                    : ime.Contains("actionGo") ? Android.Views.InputMethods.ImeAction.Go : ime.Contains("actionSearch") ? Android.Views.InputMethods.ImeAction.Search : text.ImeOptions;
            }

            if (view is CompoundButton compound && Attr(e, "checked") == "true")
            {
                compound.SetCheckedSilently(true);
            }

            if (view is Google.Android.Material.TextField.TextInputLayout layout)
            {
                layout.Hint = Text(Attr(e, "hint"));
            }

            if (view is AndroidX.ConstraintLayout.Widget.ConstraintHelper helper && Attr(e, "constraint_referenced_ids") is string ids)
            {
                helper.ReferencedIds = (ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => Device.Current.Resources.Table.Id("id", s)).ToArray());
            }

            if (view is Spinner spinner && Attr(e, "entries") is string entries)
            {
                spinner.Adapter = ArrayAdapter.CreateFromResource(view.Context, Device.Current.Resources.Table.Id("array", entries.Substring(entries.IndexOf('/') + 1)), Android.Resource.Layout.SimpleSpinnerItem);
            }

            if (view is AndroidX.AppCompat.Widget.Toolbar toolbar)
            {
                toolbar.Title = Text(Attr(e, "title"));
            }
        }

        static void Finish(XElement e, View view)
        {
            if (view is RadioGroup radioGroup)
            {
                var checkedButton = Attr(e, "checkedButton");
                var initial = checkedButton != null ? Id(checkedButton) : radioGroup.Buttons.FirstOrDefault(b => b.Checked)?.Id ?? -1;
                radioGroup.InitialCheck(initial);
            }

            if (view is ViewGroup group)
            {
                foreach (var g in group.Children.OfType<AndroidX.ConstraintLayout.Widget.Group>())
                {
                    g.Apply();
                }
            }
        }

        internal static void InflateMenu(Context context, int menuRes, Menu menu)
        {
            var doc = Load(menuRes, "menu");
            // Items in nested menus are flattened into this one, unlike Android, which builds a
            // SubMenu; icons, groups and checkable state are not read.
            foreach (var item in doc.Root.Descendants("item"))
            {
                var title = Text(Attr(item, "title")) ?? "";
                var menuItem = (MenuItem)menu.Add(0, Id(Attr(item, "id")), menu.Size(), title);
                menuItem.SetVisible(Attr(item, "visible") != "false");
                menuItem.SetEnabled(Attr(item, "enabled") != "false");
            }
        }
    }

    public sealed class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        /// <summary>
        /// groupId and order are ignored and items keep insertion order, unlike Android, which
        /// sorts them by order.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem(itemId, title);
            Items.Add(item);
            return item;
        }

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
        public IMenuItem GetItem(int index) => Items[index];
        public int Size() => Items.Count;
    }

    public sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal MenuItem(int id, string title)
        {
            ItemId = id;
            TitleFormatted = title;
        }

        public int ItemId { get; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public string TitleFormatted { get; private set; }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public IMenuItem SetTitle(string title)
        {
            TitleFormatted = title;
            return this;
        }

        public IMenuItem SetTitle(int titleRes) => SetTitle(Device.Current.Resources.GetString(titleRes));
        /// <summary>
        /// The icon is ignored, unlike Android, which sets it on the item.
        /// </summary>
        public IMenuItem SetIcon(int iconRes) => this;
    }
}
