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
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public SharedPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file))
            {
                return;
            }

            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
            {
                var key = pair.Key.Substring(2);
                Values[key] = pair.Key[0] switch
                {
                    's' => pair.Value.GetString(),
                    'b' => pair.Value.GetBoolean(),
                    'i' => pair.Value.GetInt32(),
                    'l' => pair.Value.GetInt64(),
                    'f' => pair.Value.GetSingle(),
                    _ => (object)pair.Value.ToString(),
                };
            }
        }

        public IDictionary<string, object> All => new Dictionary<string, object>(Values);
        public bool Contains(string key) => Values.ContainsKey(key);
        public ISharedPreferencesEditor Edit() => new Editor(this);
        T Get<T>(string key, T defValue) => Values.TryGetValue(key, out var v) && v is T t ? t : defValue;
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var data = Values.ToDictionary(p => (p.Value is string ? "s" : p.Value is bool ? "b" : p.Value is int ? "i" : p.Value is long ? "l" : "f") + ":" + p.Key, p => p.Value);
            File.WriteAllText(_file, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences _owner;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();
            bool _clear;

            public Editor(SharedPreferences owner)
            {
                _owner = owner;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                _changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);

            public ISharedPreferencesEditor Clear()
            {
                _clear = true;
                return this;
            }

            public void Apply() => Commit();

            public bool Commit()
            {
                lock (_owner.Values)
                {
                    if (_clear)
                    {
                        _owner.Values.Clear();
                    }

                    foreach (var change in _changes)
                    {
                        if (change.Value == null)
                        {
                            _owner.Values.Remove(change.Key);
                        }
                        else
                        {
                            _owner.Values[change.Key] = change.Value;
                        }
                    }

                    _owner.Save();
                }

                _changes.Clear();
                _clear = false;
                return true;
            }
        }
    }

    sealed class Broadcasts
    {
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public void Register(BroadcastReceiver receiver, IntentFilter filter) => _receivers.Add((receiver, filter));
        public void Unregister(BroadcastReceiver receiver) => _receivers.RemoveAll(r => r.Receiver == receiver);

        public bool Send(Intent intent, bool now)
        {
            var targets = _receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).Select(r => r.Receiver).ToList();
            foreach (var receiver in targets)
            {
                if (now)
                {
                    receiver.OnReceive(Device.Current.Application, intent);
                }
                else
                {
                    Device.Current.Ui.Post(() =>
                    {
                        if (_receivers.Any(r => r.Receiver == receiver))
                        {
                            receiver.OnReceive(Device.Current.Application, intent);
                        }
                    });
                }
            }

            return targets.Count > 0;
        }
    }
}
