// Stand-in for the Android platform, not the platform: Android.OS, Android.Runtime and Android.Manifest.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public interface IParcelable : IDisposable
    {
    }

    public interface IBinder : IDisposable
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 33, whereas on Android this is the API level of the running
            /// device.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public void Clear() => Map.Clear();
        public void Remove(string key) => Map.Remove(key);

        internal T Read<T>(string key, T defaultValue)
        {
            return Map.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public bool GetBoolean(string key) => Read(key, false);
        public bool GetBoolean(string key, bool defaultValue) => Read(key, defaultValue);
        public int GetInt(string key) => Read(key, 0);
        public int GetInt(string key, int defaultValue) => Read(key, defaultValue);
        public long GetLong(string key) => Read(key, 0L);
        public long GetLong(string key, long defaultValue) => Read(key, defaultValue);
        public string GetString(string key) => Read<string>(key, null);
        public int[] GetIntArray(string key) => Read<int[]>(key, null);

        public void PutBoolean(string key, bool value) => Map[key] = value;
        public void PutInt(string key, int value) => Map[key] = value;
        public void PutLong(string key, long value) => Map[key] = value;
        public void PutString(string key, string value) => Map[key] = value;
        public void PutIntArray(string key, int[] value) => Map[key] = value;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}
