// Replacement of the Microsoft.AppCenter library for running the app here: telemetry is recorded in memory, nothing is sent.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        static readonly List<(string Name, IDictionary<string, string> Properties)> _events = new List<(string, IDictionary<string, string>)>();

        // The events tracked so far, oldest first.
        public static IReadOnlyList<(string Name, IDictionary<string, string> Properties)> Events
        {
            get
            {
                lock (_events)
                {
                    return _events.ToArray();
                }
            }
        }

        /// <summary>
        /// Recorded even without AppCenter.Start, which App Center needs before it tracks any
        /// event.
        /// </summary>
        public static void TrackEvent(string eventName, IDictionary<string, string> properties = null)
        {
            lock (_events)
            {
                _events.Add((eventName, properties));
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        static readonly List<(Exception Error, IDictionary<string, string> Properties)> _errors = new List<(Exception, IDictionary<string, string>)>();

        // The handled errors tracked so far, oldest first.
        public static IReadOnlyList<(Exception Error, IDictionary<string, string> Properties)> Errors
        {
            get
            {
                lock (_errors)
                {
                    return _errors.ToArray();
                }
            }
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            lock (_errors)
            {
                _errors.Add((exception, properties));
            }
        }
    }
}
