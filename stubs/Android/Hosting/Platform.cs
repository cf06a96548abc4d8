// Stand-in for the Android platform, not the platform: shared preferences kept in the device's data folder, and local broadcasts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Content;

namespace Android.Hosting
{
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string _file;
        readonly Dictionary<string, string> _values;

        public SharedPreferences(string file)
        {
            _file = file;
            _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        public string GetString(string key, string defValue)
        {
            lock (_values)
            {
                return _values.TryGetValue(key, out var v) ? v : defValue;
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences _owner;
            readonly Dictionary<string, string> _changes = new Dictionary<string, string>();

            public Editor(SharedPreferences owner)
            {
                _owner = owner;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                _changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor Remove(string key) => PutString(key, null);

            public void Apply()
            {
                var values = _owner._values;
                lock (values)
                {
                    foreach (var change in _changes)
                    {
                        if (change.Value == null)
                        {
                            values.Remove(change.Key);
                        }
                        else
                        {
                            values[change.Key] = change.Value;
                        }
                    }

                    // The file is written before Apply returns, unlike Android, which updates
                    // memory and writes to disk in the background.
                    Directory.CreateDirectory(Path.GetDirectoryName(_owner._file));
                    File.WriteAllText(_owner._file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
                }

                _changes.Clear();
            }
        }
    }

    sealed class Broadcasts
    {
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public void Register(BroadcastReceiver receiver, IntentFilter filter) => _receivers.Add((receiver, filter));
        public void Unregister(BroadcastReceiver receiver) => _receivers.RemoveAll(r => r.Receiver == receiver);

        public bool Send(Intent intent)
        {
            // Receivers match on action alone, unlike Android's IntentFilter, which also checks
            // categories and data.
            var targets = _receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).Select(r => r.Receiver).ToList();
            foreach (var receiver in targets)
            {
                Device.Current.Ui.Post(() =>
                {
                    if (_receivers.Any(r => r.Receiver == receiver))
                    {
                        receiver.OnReceive(Device.Current.Application, intent);
                    }
                });
            }

            return targets.Count > 0;
        }
    }
}
