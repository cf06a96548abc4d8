// Stand-in for the Android platform, not the platform: resources (ids, values XML) and Java-style formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Hosting;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal readonly ResourceTable Table;

        internal Resources(ResourceTable table)
        {
            Table = table;
        }

        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        public Configuration Configuration { get; } = new Configuration();

        public string GetString(int id) => Table.Value(Table.Strings, id, "string");
        public string GetString(int id, params Java.Lang.Object[] formatArgs) => JavaFormat.Format(GetString(id), formatArgs);


        public string GetQuantityString(int id, int quantity, params Java.Lang.Object[] formatArgs)
        {
            var forms = Table.Value(Table.Plurals, id, "plurals");
            // Quantity 1 maps to one, and 0 maps to zero only when that form exists; everything
            // else maps to other, falling back to the first form. Android instead applies the
            // plural rules of the current locale, which for English never select zero.
            var text = forms.TryGetValue(quantity == 1 ? "one" : quantity == 0 && forms.ContainsKey("zero") ? "zero" : "other", out var t) ? t : forms.Values.First();
            return JavaFormat.Format(text, formatArgs);
        }

        public string[] GetStringArray(int id) => Table.Value(Table.Arrays, id, "array");
        public int[] GetIntArray(int id) => GetStringArray(id).Select(v => Table.ResolveInt(v)).ToArray();
        public int GetColor(int id) => Table.Value(Table.Colors, id, "color");
        /// <summary>
        /// Returns a new drawable that only records its id and loads no image, unlike Android's
        /// getDrawable.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable { ResourceId = id };

        internal int AttributeColor(int attr, int defValue)
        {
            if (attr == Android.Resource.Attribute.TextColorSecondary)
            {
                return unchecked((int)0x8A000000);
            }

            if (attr == Android.Resource.Attribute.TextColorPrimary || attr == Android.Resource.Attribute.ColorForeground)
            {
                return unchecked((int)0xDE000000);
            }

            if (attr == Android.Resource.Attribute.TextColorPrimaryInverse)
            {
                return unchecked((int)0xFFFFFFFF);
            }

            var name = Table.Name(attr);
            return name != null && Table.Colors.TryGetValue(name.ToLowerInvariant(), out var c) ? c : defValue;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : IDisposable
    {
    }
}

namespace Android.Hosting
{
    sealed class ResourceTable
    {
        readonly Dictionary<int, string> _byId = new Dictionary<int, string>();
        readonly Dictionary<string, int> _byName = new Dictionary<string, int>();
        int _nextId = 0x7f7f0000;

        public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        public readonly Dictionary<string, Dictionary<string, string>> Plurals = new Dictionary<string, Dictionary<string, string>>();
        public readonly Dictionary<string, string[]> Arrays = new Dictionary<string, string[]>();
        public readonly Dictionary<string, int> Colors = new Dictionary<string, int>();
        public readonly Dictionary<string, string> Others = new Dictionary<string, string>();
        public readonly string ResFolder;

        public ResourceTable(Assembly app, string resFolder)
        {
            ResFolder = resFolder;
            Register(typeof(Android.Resource));
            Strings["ok"] = "OK";
            Strings["cancel"] = "Cancel";
            Strings["yes"] = "Yes";
            Strings["no"] = "No";
            var resource = app?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null && t.GetNestedType("Id") != null);
            if (resource != null)
            {
                Register(resource);
            }

            var values = Path.Combine(resFolder, "values");
            if (Directory.Exists(values))
            {
                foreach (var file in Directory.GetFiles(values, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                {
                    LoadValues(XDocument.Load(file));
                }

                ResolveValues();
            }
        }

        // File names are lower case on disk, while the Resource class keeps their original case; value names keep theirs.
        static string Key(string kind, string name) => kind + "/" + (kind is "layout" or "drawable" or "menu" ? name.ToLowerInvariant() : name.Replace('.', '_'));

        void Register(Type resource)
        {
            foreach (var nested in resource.GetNestedTypes())
            {
                var kind = nested.Name.ToLowerInvariant();
                foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var id = (int)field.GetValue(null);
                    _byId[id] = field.Name;
                    _byName[Key(kind, field.Name)] = id;
                }
            }
        }

        public int Id(string kind, string name)
        {
            var key = Key(kind, name);
            if (!_byName.TryGetValue(key, out var id))
            {
                id = _nextId++;
                _byName[key] = id;
                _byId[id] = name;
            }

            return id;
        }

        public string Name(int id) => _byId.TryGetValue(id, out var name) ? name : null;

        public T Value<T>(Dictionary<string, T> map, int id, string kind)
        {
            if (_byId.TryGetValue(id, out var name) && map.TryGetValue(name.Replace('.', '_').ToLowerInvariant(), out var value))
            {
                return value;
            }

            throw new Android.Content.Res.Resources.NotFoundException($"{kind} resource ID #0x{id:x}{(name != null ? " (" + name + ")" : "")}");
        }

        public string LayoutFile(int id, string kind = "layout")
        {
            var name = Name(id) ?? throw new Android.Content.Res.Resources.NotFoundException($"{kind} resource ID #0x{id:x}");
            var dir = Path.Combine(ResFolder, kind);
            // Only the unqualified folder, such as res/layout, is searched, and the name is
            // matched ignoring case. Qualified variants such as layout-land are never chosen,
            // whereas Android picks the best match for the device configuration.
            var file = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) : null;
            return file ?? throw new Android.Content.Res.Resources.NotFoundException($"file res/{kind}/{name.ToLowerInvariant()}.xml");
        }

        void LoadValues(XDocument doc)
        {
            foreach (var e in doc.Root.Elements())
            {
                var name = ((string)e.Attribute("name"))?.Replace('.', '_').ToLowerInvariant();
                if (name == null)
                {
                    continue;
                }

                switch (e.Name.LocalName)
                {
                    case "string":
                        Strings[name] = Text(e);
                        break;
                    case "plurals":
                        Plurals[name] = e.Elements("item").ToDictionary(i => (string)i.Attribute("quantity"), Text);
                        break;
                    case "string-array":
                    case "integer-array":
                    case "array":
                        Arrays[name] = e.Elements("item").Select(Text).ToArray();
                        break;
                    case "item":
                        Others[(string)e.Attribute("type") + "/" + name] = e.Value.Trim();
                        break;
                    default:
                        Others[e.Name.LocalName + "/" + name] = e.Value.Trim();
                        break;
                }
            }
        }

        // Resolves references once every values file is loaded.
        void ResolveValues()
        {
            foreach (var pair in Others.Where(p => p.Key.StartsWith("color/")).ToList())
            {
                Colors[pair.Key.Substring(6)] = ResolveColor(pair.Value, 0);
            }

            foreach (var pair in Others.Where(p => !p.Key.StartsWith("color/")).ToList())
            {
                Others[pair.Key.Substring(pair.Key.IndexOf('/') + 1)] = pair.Value;
            }

            foreach (var key in Strings.Keys.ToList())
            {
                Strings[key] = Reference(Strings[key]);
            }

            foreach (var key in Arrays.Keys.ToList())
            {
                Arrays[key] = Arrays[key].Select(Reference).ToArray();
            }
        }

        public string Reference(string value)
        {
            var name = value.StartsWith("@string/") ? value.Substring(8) : value.StartsWith("@android:string/") ? value.Substring(16) : null;
            return name != null && Strings.TryGetValue(name.ToLowerInvariant(), out var s) ? s : value;
        }

        int ResolveColor(string value, int depth)
        {
            if (value.StartsWith("@color/") && depth < 10 && Others.TryGetValue("color/" + value.Substring(7).ToLowerInvariant(), out var next))
            {
                return ResolveColor(next, depth + 1);
            }

            if (value.StartsWith("@android:color/"))
            {
                // Platform colors are not looked up: names ending in white give opaque white,
                // names ending in transparent give 0, and all others give opaque black.
                return value.EndsWith("white") ? unchecked((int)0xFFFFFFFF) : value.EndsWith("transparent") ? 0 : unchecked((int)0xFF000000);
            }

            if (value.StartsWith("#"))
            {
                var hex = value.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    hex = string.Concat(hex.Select(c => new string(c, 2)));
                }

                var argb = Convert.ToUInt32(hex, 16);
                return unchecked((int)(hex.Length <= 6 ? argb | 0xFF000000 : argb));
            }

            return 0;
        }

        public int ResolveInt(string value)
        {
            value = value?.Trim() ?? "";
            if (value.StartsWith("@color/") || value.StartsWith("#"))
            {
                return ResolveColor(value, 0);
            }

            if (value.StartsWith("@integer/") && Others.TryGetValue(value.Substring(9).ToLowerInvariant(), out var i))
            {
                return ResolveInt(i);
            }

            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        static string Text(XElement e)
        {
            var raw = string.Concat(e.Nodes().Select(n => n is XElement x ? string.Concat(x.DescendantNodes().OfType<XText>().Select(t => t.Value)) : n is XText t2 ? t2.Value : ""));
            raw = raw.Trim();
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                raw = raw.Substring(1, raw.Length - 2);
            }
            else
            {
                raw = Regex.Replace(raw, @"\s+", " ");
            }

            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '\\' && i + 1 < raw.Length)
                {
                    var c = raw[++i];
                    if (c == 'u' && i + 4 < raw.Length)
                    {
                        sb.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16));
                        i += 4;
                    }
                    else
                    {
                        sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                    }
                }
                else
                {
                    sb.Append(raw[i]);
                }
            }

            return sb.ToString();
        }
    }

    static class JavaFormat
    {
        static readonly Regex Spec = new Regex(@"%(?:(\d+)\$|(<))?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([tT][a-zA-Z]|[a-zA-Z%])");
        /// <summary>
        /// Formatting always uses the invariant culture, whereas Java's String.format uses the
        /// default locale for separators and month or day names.
        /// </summary>
        static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        public static string Format(string format, object[] args)
        {
            if (format == null)
            {
                return null;
            }

            args = args ?? new object[0];
            int next = 0, last = -1;
            return Spec.Replace(format, m =>
            {
                var conv = m.Groups[6].Value;
                if (conv == "%")
                {
                    return "%";
                }

                if (conv == "n")
                {
                    return "\n";
                }

                int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : m.Groups[2].Success ? last : next++;
                last = index;
                // A missing argument raises FormatException here, where Java throws
                // MissingFormatArgumentException.
                var arg = index >= 0 && index < args.Length ? Unwrap(args[index]) : throw new FormatException("Missing format argument for " + m.Value + " in \"" + format + "\"");
                var flags = m.Groups[3].Value;
                var text = Convert1(conv, arg, flags, m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : -1);
                if (m.Groups[4].Success)
                {
                    var width = int.Parse(m.Groups[4].Value);
                    text = flags.Contains('-') ? text.PadRight(width) : flags.Contains('0') && conv != "s" ? text.PadLeft(width, '0') : text.PadLeft(width);
                }

                return char.IsUpper(conv[0]) && conv != "T" ? text.ToUpperInvariant() : text;
            });
        }

        static object Unwrap(object arg)
        {
            return arg is Java.Util.Date d ? d.ToLocalDateTime() : arg is Java.Lang.Object o && o.Value != null ? o.Value : arg is Java.Lang.Object o2 ? o2.ToString() : arg;
        }

        /// <summary>
        /// Only the ',' flag changes the digits, and only for d and f. The '+', ' ', '(' and '#'
        /// flags, which Java honours, are accepted but ignored.
        /// </summary>
        static string Convert1(string conv, object arg, string flags, int precision)
        {
            switch (char.ToLowerInvariant(conv[0]))
            {
                case 's':
                    var s = arg == null ? "null" : arg is bool b ? (b ? "true" : "false") : Convert.ToString(arg, Culture);
                    return precision >= 0 && s.Length > precision ? s.Substring(0, precision) : s;
                case 'd':
                    return Convert.ToInt64(arg, Culture).ToString(flags.Contains(',') ? "#,0" : "0", Culture);
                case 'f':
                    return Convert.ToDouble(arg, Culture).ToString((flags.Contains(',') ? "#,0." : "0.") + new string('0', precision < 0 ? 6 : precision), Culture).TrimEnd('.');
                case 'x':
                    // The value is widened to 64 bits, so a negative int prints 16 hex digits. For
                    // example, -1 gives ffffffffffffffff, where Java gives ffffffff for an
                    // Integer.
                    return Convert.ToInt64(arg, Culture).ToString("x", Culture);
                case 'c':
                    // A number prints as its digits, so 65 gives 65, while Java's %c prints the
                    // character for that code point, A.
                    return Convert.ToString(arg, Culture);
                case 'b':
                    return arg is bool bb ? (bb ? "true" : "false") : (arg != null ? "true" : "false");
                case 't':
                    return Date(conv[1], arg is DateTime dt ? dt : arg is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().DateTime : Convert.ToDateTime(arg, Culture));
                default:
                    return Convert.ToString(arg, Culture);
            }
        }

        static string Date(char c, DateTime d)
        {
            switch (c)
            {
                case 'H': return d.ToString("HH", Culture);
                case 'I': return d.ToString("hh", Culture);
                case 'k': return d.Hour.ToString(Culture);
                case 'l': return d.ToString("%h", Culture);
                case 'M': return d.ToString("mm", Culture);
                case 'S': return d.ToString("ss", Culture);
                case 'p': return d.ToString("tt", Culture).ToLowerInvariant();
                case 'B': return d.ToString("MMMM", Culture);
                case 'b':
                case 'h': return d.ToString("MMM", Culture);
                case 'A': return d.ToString("dddd", Culture);
                case 'a': return d.ToString("ddd", Culture);
                case 'Y': return d.ToString("yyyy", Culture);
                case 'y': return d.ToString("yy", Culture);
                case 'C': return (d.Year / 100).ToString("00", Culture);
                case 'j': return d.DayOfYear.ToString("000", Culture);
                case 'm': return d.ToString("MM", Culture);
                case 'd': return d.ToString("dd", Culture);
                case 'e': return d.Day.ToString(Culture);
                case 'R': return d.ToString("HH:mm", Culture);
                case 'T': return d.ToString("HH:mm:ss", Culture);
                case 'r': return d.ToString("hh:mm:ss tt", Culture);
                case 'D': return d.ToString("MM/dd/yy", Culture);
                case 'F': return d.ToString("yyyy-MM-dd", Culture);
                // Letters not listed above, including Java's c, z, Z, L and Q, all give this
                // pattern without a time zone. Java gives a distinct result for each of those and
                // throws for unknown letters.
                default: return d.ToString("ddd MMM dd HH:mm:ss yyyy", Culture);
            }
        }
    }
}
