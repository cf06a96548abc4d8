// Stand-in for the Android platform, not the platform: the device's single UI thread and its synchronization context.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.Hosting
{
    sealed class UiLoop : SynchronizationContext
    {
        readonly Queue<Action> _queue = new Queue<Action>();
        readonly Thread _thread;
        readonly Action<Exception> _onError;
        int _operations;
        bool _busy;
        bool _stopped;
        long _lastWork;

        internal UiLoop(Action<Exception> onError)
        {
            _onError = onError;
            // The UI thread here is a background thread that this loop starts itself; on Android
            // it is the process's main thread, which the app does not create.
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == _thread;

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_stopped)
                    {
                        Monitor.Wait(_queue);
                    }

                    if (_stopped)
                    {
                        return;
                    }

                    action = _queue.Dequeue();
                    _busy = true;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception from a posted action goes to the error callback, and the loop
                    // then takes the next action. On Android, an uncaught exception on the main
                    // thread ends the app's process by default.
                    _onError(ex);
                }
                finally
                {
                    lock (_queue)
                    {
                        _busy = false;
                        _lastWork = Environment.TickCount64;
                        Monitor.PulseAll(_queue);
                    }
                }
            }
        }

        public void Post(Action action)
        {
            lock (_queue)
            {
                _queue.Enqueue(action);
                _lastWork = Environment.TickCount64;
                Monitor.PulseAll(_queue);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() =>
        {
            d(state);
            return 0;
        });

        /// <summary>
        /// Returns this same instance, where the base SynchronizationContext returns a new one.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _operations);
            lock (_queue)
            {
                _lastWork = Environment.TickCount64;
            }
        }

        public T Invoke<T>(Func<T> func)
        {
            if (IsUiThread)
            {
                return func();
            }

            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!done.Wait(60000))
                {
                    throw new TimeoutException("The app's UI thread is not responding.");
                }
            }

            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }

            return result;
        }

        public bool WaitIdle(int quietMilliseconds, int maxMilliseconds)
        {
            var deadline = Environment.TickCount64 + maxMilliseconds;
            lock (_queue)
            {
                while (true)
                {
                    var now = Environment.TickCount64;
                    var quiet = _queue.Count == 0 && !_busy && ThreadPool.PendingWorkItemCount == 0 ? now - Math.Max(_lastWork, HttpWatch.LastChange) : 0;
                    if (quiet >= (Volatile.Read(ref _operations) <= 0 && HttpWatch.InFlight <= 0 ? quietMilliseconds : Math.Max(quietMilliseconds, 5000)))
                    {
                        return true;
                    }

                    if (now >= deadline)
                    {
                        return false;
                    }

                    Monitor.Wait(_queue, 20);
                }
            }
        }

        internal void Stop()
        {
            lock (_queue)
            {
                _stopped = true;
                Monitor.PulseAll(_queue);
            }
        }
    }
}
