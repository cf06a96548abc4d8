// Stand-in for the Android platform, not the platform: Java.Lang and Java.Util types.
using System;
using System.Linq;

namespace Java.Lang
{
    public interface ICharSequence : IDisposable
    {
    }

    public class Object : IDisposable
    {
        internal object Value;

        public Object()
        {
        }

        internal Object(object value)
        {
            Value = value;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposing does nothing here, while the platform binding's Java.Lang.Object releases its
        /// Java peer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString()
        {
            return Value != null ? Convert.ToString(Value, System.Globalization.CultureInfo.CurrentCulture) : base.ToString();
        }

        public static Object[] FromArray<T>(T[] values)
        {
            return values?.Select(v => v is Object o ? o : new Object(v)).ToArray();
        }

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(int value) => new Object(value);
        public static implicit operator Object(long value) => new Object(value);
        public static implicit operator Object(float value) => new Object(value);
        public static implicit operator Object(double value) => new Object(value);
        public static implicit operator Object(bool value) => new Object(value);
    }

    public sealed class String : Object, ICharSequence
    {
        public String(string value) : base(value)
        {
        }

        public override string ToString()
        {
            return (string)Value;
        }
    }

    public static class Math
    {
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }


}

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        public Date(long milliseconds)
        {
            Time = milliseconds;
        }

        public long Time { get; set; }

        internal DateTime ToLocalDateTime()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(Time).ToLocalTime().DateTime;
        }

        public override string ToString()
        {
            // Unlike Java's Date.toString, this leaves out the time zone name between the seconds
            // and the year.
            return ToLocalDateTime().ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class Locale : Java.Lang.Object
    {
        public static Locale Default { get; } = new Locale();
    }
}
