// Stand-in for the Android platform, not the platform: counts the app's HTTP requests in flight, so that the device waits for them to settle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.Hosting
{
    sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        static int _started;
        static int _inFlight;

        static long _lastChange;

        public static int InFlight => Volatile.Read(ref _inFlight);
        public static long LastChange => Volatile.Read(ref _lastChange);

        public static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 0)
            {
                DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
            }
        }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this, (name, a, b) => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
            {
                Interlocked.Increment(ref _inFlight);
                Volatile.Write(ref _lastChange, Environment.TickCount64);
            }
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Interlocked.Decrement(ref _inFlight);
                Volatile.Write(ref _lastChange, Environment.TickCount64);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}
