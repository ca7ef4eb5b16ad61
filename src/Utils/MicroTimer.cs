using System;
using System.Diagnostics;
using System.Threading;

namespace priveRia.Utils
{
    /// <summary>
    /// Raises MicroTimerElapsed every interval, given in microseconds and measured with a
    /// Stopwatch, on one background thread. The next tick comes only after the handler returned;
    /// a tick that is already late is raised at once.
    /// </summary>
    public class MicroTimer
    {
        public delegate void MicroTimerElapsedEventHandler(object sender, EventArgs e);
        public event MicroTimerElapsedEventHandler MicroTimerElapsed;

        private readonly long _intervalMicroseconds;
        private CancellationTokenSource _cancellation;

        public MicroTimer(long intervalMicroseconds)
        {
            _intervalMicroseconds = intervalMicroseconds;
        }

        public void Start()
        {
            if (_cancellation != null)
            {
                return;
            }
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            new Thread(() => Run(token)) { IsBackground = true, Name = "MicroTimer" }.Start();
        }

        /// <summary>
        /// Ends the ticks without waiting for a running handler, so it may be called from one. A
        /// second call does nothing.
        /// </summary>
        public void Stop()
        {
            _cancellation?.Cancel();
            _cancellation = null;
        }

        private void Run(CancellationToken token)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            long nextTick = _intervalMicroseconds;
            while (!token.IsCancellationRequested)
            {
                long remaining = nextTick - stopwatch.Elapsed.Ticks / 10;
                if (remaining > 0)
                {
                    // Sleeps while a millisecond or more is left and yields for the rest.
                    if (remaining >= 1000)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.Yield();
                    }
                    continue;
                }
                MicroTimerElapsed?.Invoke(this, EventArgs.Empty);
                nextTick = Math.Max(nextTick + _intervalMicroseconds, stopwatch.Elapsed.Ticks / 10);
            }
        }
    }
}
