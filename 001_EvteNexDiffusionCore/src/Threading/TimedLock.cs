using System;
using System.Threading;

namespace EvteNex.DiffusionCore.Threading {
    //Time-limited lock (ensures that you will not deadlock by waiting at most ten seconds for the lock on any object
    public struct TimedLock : IDisposable {
        private readonly object target;

        /// <summary>
        /// Waits at most ten seconds. Use it in a using block so that Dispose releases the lock.
        /// </summary>
        public static TimedLock Lock(object o) {
            return Lock(o, TimeSpan.FromSeconds(10));
        }

        public static TimedLock Lock(object o, TimeSpan timeout) {
            var tl = new TimedLock(o);
            if (Monitor.TryEnter(o, timeout) == false) {
                throw new LockTimeoutException();
            }
            return tl;
        }

        private TimedLock(object o) {
            target = o;
        }

        /// <summary>
        /// Must run on the thread that took the lock, or Monitor.Exit throws.
        /// </summary>
        public void Dispose() { Monitor.Exit(target); }
    }

    public class LockTimeoutException : ApplicationException {
        public LockTimeoutException()
            : base("Timeout waiting for lock") {

        }
    }
}
