using System;
using System.Threading;

namespace EvteNex.DiffusionCore.Timing
{
    /// <summary>
    /// A periodic timer that raises Tick on a thread pool thread every Period milliseconds between
    /// Start and Stop. Built over System.Threading.Timer, so it runs without winmm. Ticks never
    /// overlap: one due while the previous is still running is skipped. None is raised after Stop
    /// returns. An exception thrown by a Tick handler is not caught.
    /// </summary>
    public class Timer
    {
        private readonly object theLock = new object();
        private System.Threading.Timer theTimer;

        /// <summary>
        /// Milliseconds between ticks, and before the first. A change takes effect at the next Start.
        /// </summary>
        public int Period { get; set; }

        public event EventHandler Tick;

        /// <summary>
        /// Does nothing if already running. Throws TimerStartException if Period is not positive.
        /// </summary>
        public void Start()
        {
            lock (theLock)
            {
                if (theTimer != null)
                {
                    return;
                }
                if (Period < 1)
                {
                    throw new TimerStartException("Unable to start timer: period " + Period + " is not positive.");
                }
                // This constructor passes the new timer itself as the callback state, which lets
                // OnTick drop callbacks of a timer that has since been stopped.
                theTimer = new System.Threading.Timer(OnTick);
                theTimer.Change(Period, Period);
            }
        }

        public void Stop()
        {
            lock (theLock)
            {
                if (theTimer != null)
                {
                    theTimer.Dispose();
                    theTimer = null;
                }
            }
        }

        /// <summary>
        /// A tick that finds the lock held, because the previous tick is still running or Start or
        /// Stop is in progress, is skipped rather than queued behind it.
        /// </summary>
        private void OnTick(object timer)
        {
            if (!Monitor.TryEnter(theLock))
            {
                return;
            }
            try
            {
                if (ReferenceEquals(timer, theTimer))
                {
                    EventHandler handler = Tick;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
            finally
            {
                Monitor.Exit(theLock);
            }
        }
    }
}
