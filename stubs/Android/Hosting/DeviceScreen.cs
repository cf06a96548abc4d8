// Stand-in for the Android platform, not the platform: the device's text screen and its commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;

namespace Android.Hosting
{
    public sealed partial class Device
    {
        public const string Help = "commands: type <id> <text> | enter <id> | tap <id or text> | item <list> <n> [child id] | hold <list> <n> | swipe <list> <n> | scroll <list> | select <spinner> <n> | page <pager> <n> | refresh <id> | menu <item> | back | push key=value ... | location <lat>,<lng> | start | screen | quit";

        public string Run(string command)
        {
            var old = Ui.Invoke(() =>
            {
                // Toasts last only until the next command here, not for their Android display
                // time.
                Toasts.Clear();
                Opened.Clear();
                return Snackbars.Where(s => s.Duration != BaseTransientBottomBar.LengthIndefinite).ToList();
            });
            string result;
            try
            {
                result = Ui.Invoke(() => Execute(command.Trim()));
            }
            catch (Exception ex)
            {
                result = Describe(ex);
            }

            Settle();
            // Snackbars with a fixed length that were already showing are removed once the next
            // command has settled, not after their timed duration as in the Material library.
            // Indefinite ones stay.
            Ui.Invoke(() => Snackbars.RemoveAll(s => old.Contains(s) && s.Duration != BaseTransientBottomBar.LengthIndefinite));
            var screen = Screen();
            return result == null ? screen : "> " + result + "\n" + screen;
        }

        // Starts an activity of the app from outside it, as the launcher or another app does, and shows the screen after.
        public string StartActivity(Type activity, Action<Intent> extras = null)
        {
            Ui.Invoke(() =>
            {
                var intent = new Intent(Application, activity);
                extras?.Invoke(intent);
                StartActivity(null, intent, -1);
                return 0;
            });
            Settle();
            return Screen();
        }

        public string Screen() => Ui.Invoke(() =>
        {
            var sb = new StringBuilder();
            var top = TopActivity;
            if (top == null)
            {
                sb.AppendLine("== (no app on screen) ==");
            }
            else
            {
                sb.AppendLine("== " + top.GetType().Name + ": " + top.Title + " ==");
                var menu = BuildMenu(top);
                var items = menu.Items.Where(i => i.IsVisible).Select(i => i.TitleFormatted).ToList();
                if ((top as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBar?.HomeAsUp == true)
                {
                    items.Insert(0, "home");
                }

                if (items.Count > 0)
                {
                    sb.AppendLine("menu: " + string.Join(", ", items));
                }

                Walk(top.Window.DecorView, sb, "");
            }

            foreach (var dialog in ShownDialogs())
            {
                sb.AppendLine("-- dialog" + (dialog.TitleText != null ? ": " + dialog.TitleText : "") + " --");
                if (dialog is AndroidX.AppCompat.App.AlertDialog alert)
                {
                    if (!string.IsNullOrEmpty(alert.Message))
                    {
                        sb.AppendLine("  " + alert.Message.Replace("\n", " / "));
                    }
                }

                if (dialog.ContentView != null)
                {
                    Walk(dialog.ContentView, sb, "");
                }

                if (dialog is AndroidX.AppCompat.App.AlertDialog withButtons && withButtons.Buttons.Count > 0)
                {
                    sb.AppendLine("  " + string.Join(" ", withButtons.Buttons.OrderBy(b => b.Key).Select(b => "[" + b.Value.Button.Text + "]" + (b.Value.Button.Enabled ? "" : " (disabled)"))));
                }
            }

            foreach (var bar in ShownSnackbars())
            {
                sb.AppendLine("snackbar: " + bar.Text + (bar.ActionText != null ? " [" + bar.ActionText + "]" : ""));
            }

            foreach (var toast in Toasts)
            {
                sb.AppendLine("toast: " + toast);
            }

            foreach (var opened in Opened)
            {
                sb.AppendLine("opened: " + opened);
            }

            foreach (var n in Notifications.Values)
            {
                sb.AppendLine("notification: " + n.Title + ": " + n.Text);
            }

            foreach (var error in Errors)
            {
                sb.AppendLine("! error: " + error);
            }

            Errors.Clear();
            return sb.ToString();
        });

        IEnumerable<Dialog> ShownDialogs() => Dialogs.Where(d => d.IsShowing && (d.Context == TopActivity || !(d.Context is Activity))).ToList();

        IEnumerable<Snackbar> ShownSnackbars() => Snackbars.Cast<Snackbar>().Where(s => s.Owner == null || s.Owner == TopActivity).ToList();

        internal string IdName(View view) => view.Id == 0 ? null : Resources.Table.Name(view.Id);

        // A colour by the name the app's resources give it.
        string ColorName(int color) => Resources.Table.Colors.FirstOrDefault(c => c.Value == color).Key ?? "#" + color.ToString("X8");

        static string Kind(View view) => view.Kind ?? view.GetType().Name;

        static string Clean(string text) => text?.Replace("\n", " / ");

        void Walk(View view, StringBuilder sb, string indent)
        {
            if (view.Visibility != ViewStates.Visible)
            {
                return;
            }

            var id = IdName(view);
            var label = id != null ? id + " " : "";
            switch (view)
            {
                case RecyclerView list:
                    sb.AppendLine(indent + label + "(list, " + list.Holders.Count + " rows)");
                    foreach (var holder in list.Holders.Where(h => h.ItemView.Visibility == ViewStates.Visible))
                    {
                        var children = LayoutBuilder.Descendants(holder.ItemView).Where(v => v.IsShown && v.HasClickHandlers && IdName(v) != null).Select(v => "{" + IdName(v) + "}");
                        var checks = LayoutBuilder.Descendants(holder.ItemView).Prepend(holder.ItemView).OfType<CompoundButton>().Where(c => c.IsShown).Select(c => c.Checked ? "[x]" : "[ ]");
                        var tints = LayoutBuilder.Descendants(holder.ItemView).Where(v => v.IsShown && v.Background?.Tint >>> 24 > 0).Select(v => "(" + ColorName(v.Background.Tint.Value) + ")");
                        var disabled = holder.ItemView.Enabled ? null : "(disabled)";
                        sb.AppendLine(indent + "  [" + holder.AdapterPosition + "] " + (holder.ItemView.Selected ? "(selected) " : "") + string.Join(" ", checks.Append(Clean(LayoutBuilder.TextOf(holder.ItemView))).Concat(tints).Concat(children).Append(disabled).Where(s => !string.IsNullOrEmpty(s))));
                    }

                    return;
                case Spinner spinner:
                    sb.AppendLine(indent + label + "(Spinner) \"" + spinner.DescribeText() + "\" of [" + string.Join(", ", spinner.ItemTexts()) + "]" + (spinner.Enabled ? "" : " (disabled)"));
                    return;
                case Android.Webkit.WebView web:
                    sb.AppendLine(indent + label + "(WebView) " + web.Url + (string.IsNullOrEmpty(web.PageTitle) ? "" : " \"" + web.PageTitle + "\""));
                    if (!string.IsNullOrEmpty(web.PageText))
                    {
                        sb.AppendLine(indent + "  " + (web.PageText.Length > 300 ? web.PageText.Substring(0, 300) + "..." : web.PageText));
                    }

                    foreach (var link in web.Links)
                    {
                        sb.AppendLine(indent + "  link: " + link.Text);
                    }

                    return;
                case Android.Gms.Maps.MapView map:
                    sb.AppendLine(indent + label + "(map) " + map.Map.Markers.Count + " markers");
                    for (int i = 0; i < map.Map.Markers.Count; i++)
                    {
                        sb.AppendLine(indent + "  marker [" + i + "] " + map.Map.Markers[i].Title + (map.Map.Markers[i].Icon is Android.Gms.Maps.Model.BitmapDescriptor icon ? " (hue " + icon.Hue + ")" : ""));
                    }

                    return;
                case Google.Android.Material.BottomNavigation.BottomNavigationView nav:
                    sb.AppendLine(indent + label + "(tabs) " + string.Join(" | ", ((Menu)nav.Menu).Items.Where(i => i.IsVisible).Select(i => i.ItemId == nav.SelectedItemId ? "*" + i.TitleFormatted + "*" : i.TitleFormatted)));
                    return;
                case AndroidX.ViewPager.Widget.ViewPager pager:
                    sb.AppendLine(indent + label + "(pager) page " + pager.CurrentItem + " of " + (pager.Adapter?.Count ?? 0));
                    break;
                case TextView text:
                    var value = text.DescribeText();
                    if (id == null && string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    var line = indent + label + "(" + Kind(view) + ") \"" + Clean(value) + "\"";
                    if (text is CompoundButton compound)
                    {
                        line += compound.Checked ? " [x]" : " [ ]";
                    }

                    if (text is EditText && string.IsNullOrEmpty(value))
                    {
                        var hint = text.Hint ?? (view.ParentGroup as Google.Android.Material.TextField.TextInputLayout)?.Hint ?? (view.ParentGroup?.ParentGroup as Google.Android.Material.TextField.TextInputLayout)?.Hint;
                        line += hint != null ? " hint \"" + hint + "\"" : "";
                    }

                    if (!text.Enabled)
                    {
                        line += " (disabled)";
                    }

                    if (!string.IsNullOrEmpty(text.Error))
                    {
                        line += " error \"" + text.Error + "\"";
                    }

                    sb.AppendLine(line);
                    return;
                case Google.Android.Material.TextField.TextInputLayout layout when !string.IsNullOrEmpty(layout.Error):
                    sb.AppendLine(indent + label + "error \"" + layout.Error + "\"");
                    break;
                case AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout refresh when refresh.Refreshing:
                    sb.AppendLine(indent + label + "(refreshing)");
                    break;
                case ProgressBar _:
                    sb.AppendLine(indent + label + "(ProgressBar)");
                    return;
                case AndroidX.ConstraintLayout.Widget.ConstraintHelper _:
                    return;
                case ViewGroup _:
                    if (id != null && view.HasClickHandlers)
                    {
                        sb.AppendLine(indent + label + "(" + Kind(view) + ") " + Clean(LayoutBuilder.TextOf(view)));
                    }

                    break;
                default:
                    if (id != null && (view.HasClickHandlers || view is ImageView && view.Clickable))
                    {
                        sb.AppendLine(indent + label + "(" + Kind(view) + ")" + (view.ContentDescription != null ? " \"" + view.ContentDescription + "\"" : "") + (view.Enabled ? "" : " (disabled)"));
                    }

                    return;
            }

            foreach (var child in view.ScreenChildren().ToList())
            {
                Walk(child, sb, indent);
            }
        }

        Menu BuildMenu(Activity activity)
        {
            var menu = new Menu();
            try
            {
                activity.FillMenu(menu);
            }
            catch (Exception ex)
            {
                Errors.Add(Describe(ex));
            }

            return menu;
        }

        IEnumerable<View> Visible(View root)
        {
            if (root == null || root.Visibility != ViewStates.Visible)
            {
                yield break;
            }

            yield return root;
            foreach (var child in root.ScreenChildren().ToList())
            {
                foreach (var v in Visible(child))
                {
                    yield return v;
                }
            }
        }

        IEnumerable<View> Roots()
        {
            foreach (var dialog in ShownDialogs().Reverse())
            {
                if (dialog.ContentView != null)
                {
                    yield return dialog.ContentView;
                }
            }

            if (TopActivity != null)
            {
                yield return TopActivity.Window.DecorView;
            }
        }

        T Find<T>(string idName) where T : View
        {
            var match = Roots().SelectMany(Visible).OfType<T>().FirstOrDefault(v => string.Equals(IdName(v), idName, StringComparison.OrdinalIgnoreCase));
            return match ?? throw new ArgumentException("no visible " + typeof(T).Name + " with id " + idName);
        }

        string Execute(string command)
        {
            var space = command.IndexOf(' ');
            var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "":
                case "screen":
                    return null;
                case "help":
                    return Help;
                case "type":
                    var field = Find<TextView>(args[0]);
                    field.RequestFocus();
                    field.Text = rest.Length > args[0].Length ? rest.Substring(args[0].Length + 1) : "";
                    return null;
                case "enter":
                    var edit = Find<TextView>(args[0]);
                    edit.OnEditorAction(edit.ImeOptions == 0 ? Android.Views.InputMethods.ImeAction.Done : edit.ImeOptions & Android.Views.InputMethods.ImeAction.ImeMaskAction);
                    return null;
                case "tap":
                    return Tap(rest);
                case "item":
                case "hold":
                    var holder = Row(args);
                    var target = args.Length > 2 ? LayoutBuilder.Descendants(holder.ItemView).First(v => string.Equals(IdName(v), args[2], StringComparison.OrdinalIgnoreCase)) : holder.ItemView;
                    if (verb == "hold")
                    {
                        return target.PerformLongClick() ? null : "nothing happened";
                    }

                    return Click(target);
                case "swipe":
                    return Swipe(args);
                case "scroll":
                    Find<RecyclerView>(args[0]).ScrollToEnd();
                    return null;
                case "select":
                    var spinner = Find<Spinner>(args[0]);
                    var position = int.Parse(args[1]);
                    if (position < 0 || position >= (spinner.Adapter?.Count ?? 0))
                    {
                        return "no item " + position;
                    }

                    spinner.SetSelection(position);
                    return null;
                case "page":
                    Find<AndroidX.ViewPager.Widget.ViewPager>(args[0]).SetCurrentItem(int.Parse(args[1]), true);
                    return null;
                case "refresh":
                    Find<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(args[0]).PullToRefresh();
                    return null;
                case "menu":
                    return MenuCommand(rest);
                case "back":
                    return Back();
                case "push":
                    Push(args);
                    return null;
                case "location":
                    SetSetting("location", rest.Replace(" ", ""));
                    return null;
                case "start":
                    StartActivity(null, LaunchIntent(PackageName), -1);
                    return null;
                default:
                    return "unknown command: " + verb + "\n" + Help;
            }
        }

        RecyclerView.ViewHolder Row(string[] args)
        {
            var list = Find<RecyclerView>(args[0]);
            var n = int.Parse(args[1]);
            return list.Holders.FirstOrDefault(h => h.AdapterPosition == n) ?? throw new ArgumentException("no row " + n + " in " + args[0]);
        }

        string Click(View view)
        {
            if (view is EditText)
            {
                return view.RequestFocus() ? null : "disabled";
            }

            var target = view;
            while (target != null && !target.HasClickHandlers && !(target is CompoundButton))
            {
                target = target.ParentGroup;
            }

            if (target == null)
            {
                return "nothing happened";
            }

            return target.PerformClick() ? null : "disabled";
        }

        string Tap(string what)
        {
            var dialog = ShownDialogs().LastOrDefault();
            if (dialog is AndroidX.AppCompat.App.AlertDialog alert)
            {
                foreach (var b in alert.Buttons)
                {
                    if (string.Equals(b.Value.Button.Text, what, StringComparison.OrdinalIgnoreCase) || string.Equals(what, b.Key == -1 ? "positive" : b.Key == -2 ? "negative" : "neutral", StringComparison.OrdinalIgnoreCase))
                    {
                        return Click(b.Value.Button);
                    }
                }
            }

            foreach (var bar in ShownSnackbars())
            {
                if (string.Equals(bar.ActionText, what, StringComparison.OrdinalIgnoreCase))
                {
                    bar.RunAction();
                    return null;
                }
            }

            var views = Roots().SelectMany(Visible).ToList();
            var view = views.FirstOrDefault(v => string.Equals(IdName(v), what, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => v is TextView t && string.Equals(t.Text?.Trim(), what, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => string.Equals(v.ContentDescription, what, StringComparison.OrdinalIgnoreCase));
            if (view != null)
            {
                return Click(view);
            }

            foreach (var nav in views.OfType<Google.Android.Material.BottomNavigation.BottomNavigationView>())
            {
                var item = MenuItem((Menu)nav.Menu, what);
                if (item != null)
                {
                    nav.SelectedItemId = item.ItemId;
                    return null;
                }
            }

            foreach (var map in views.OfType<Android.Gms.Maps.MapView>())
            {
                var marker = map.Map.Markers.FirstOrDefault(m => string.Equals(m.Title, what, StringComparison.OrdinalIgnoreCase) || "marker " + map.Map.Markers.IndexOf(m) == what);
                if (marker != null)
                {
                    map.Map.ClickMarker(marker);
                    return null;
                }
            }

            foreach (var web in views.OfType<Android.Webkit.WebView>())
            {
                var link = web.Links.FirstOrDefault(l => string.Equals(l.Text, what, StringComparison.OrdinalIgnoreCase));
                if (link.Href != null)
                {
                    web.Follow(link.Href);
                    return null;
                }
            }

            foreach (var n in Notifications.ToList())
            {
                if (string.Equals(n.Value.Title, what, StringComparison.OrdinalIgnoreCase))
                {
                    if (n.Value.AutoCancel)
                    {
                        Notifications.Remove(n.Key);
                    }

                    if (n.Value.ContentIntent != null)
                    {
                        StartActivity(null, n.Value.ContentIntent.Intent, -1);
                    }

                    return null;
                }
            }

            view = views.FirstOrDefault(v => v is TextView t && t.Text?.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
            return view != null ? Click(view) : "nothing to tap: " + what;
        }

        string Swipe(string[] args)
        {
            var list = Find<RecyclerView>(args[0]);
            var holder = Row(args);
            foreach (var helper in list.TouchHelpers)
            {
                // Only an ItemTouchHelper.SimpleCallback is asked for swipe directions. Any other
                // callback is taken as not swipeable here, though on Android its movement flags
                // could allow swipes.
                var swipe = helper.TouchCallback is ItemTouchHelper.SimpleCallback simple ? simple.GetSwipeDirs(list, holder) : 0;
                if (swipe == 0)
                {
                    continue;
                }

                var direction = (swipe & (ItemTouchHelper.Left | ItemTouchHelper.Start)) != 0 ? ItemTouchHelper.Left : ItemTouchHelper.Right;
                helper.TouchCallback.OnSwiped(holder, direction);
                return null;
            }

            return "row " + args[1] + " cannot be swiped";
        }

        // A visible menu item named by its title or its resource id name.
        MenuItem MenuItem(Menu menu, string what) => menu.Items.FirstOrDefault(i => i.IsVisible && (string.Equals(i.TitleFormatted, what, StringComparison.OrdinalIgnoreCase) || string.Equals(Resources.Table.Name(i.ItemId), what, StringComparison.OrdinalIgnoreCase)));

        string MenuCommand(string what)
        {
            var top = TopActivity ?? throw new ArgumentException("no activity");
            IMenuItem item;
            if (string.Equals(what, "home", StringComparison.OrdinalIgnoreCase))
            {
                item = new Menu().Add(0, Android.Resource.Id.Home, 0, "home");
            }
            else
            {
                item = MenuItem(BuildMenu(top), what) ?? throw new ArgumentException("no menu item " + what);
                if (!item.IsEnabled)
                {
                    return "disabled";
                }
            }

            if (!top.DispatchMenuItem(item) && item.ItemId == Android.Resource.Id.Home)
            {
                top.OnBackPressed();
            }

            return null;
        }

        string Back()
        {
            var dialog = ShownDialogs().LastOrDefault();
            if (dialog != null)
            {
                if (dialog.Cancelable)
                {
                    dialog.Cancel();
                }

                return null;
            }

            var top = TopActivity;
            if (top == null)
            {
                return "no activity";
            }

            top.OnBackPressed();
            return null;
        }

        void Push(string[] args)
        {
            var data = args.Where(a => a.Contains('=')).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1).Replace('_', ' '));
            var type = ServiceTypes.FirstOrDefault(t => typeof(Firebase.Messaging.FirebaseMessagingService).IsAssignableFrom(t))
                ?? AppAssembly.GetTypes().FirstOrDefault(t => typeof(Firebase.Messaging.FirebaseMessagingService).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new ArgumentException("the app has no messaging service");
            var service = (Firebase.Messaging.FirebaseMessagingService)RunService(type);
            // The message reaches OnMessageReceived on the UI thread, because Execute runs inside
            // Ui.Invoke; Firebase calls this method on a background thread.
            service.OnMessageReceived(new Firebase.Messaging.RemoteMessage(data));
        }

        public void Repl(TextReader input, TextWriter output)
        {
            output.Write(Screen());
            output.WriteLine(Help);
            while (true)
            {
                output.Write("> ");
                output.Flush();
                var line = input.ReadLine();
                if (line == null || line.Trim() == "quit")
                {
                    return;
                }

                output.Write(Run(line));
            }
        }
    }
}
