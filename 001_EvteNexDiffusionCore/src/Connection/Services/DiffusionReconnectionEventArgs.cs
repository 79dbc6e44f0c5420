/*
 * Read-only snapshot of the reconnection helper's attempt count, attempt limit and enabled flag,
 * sent with each of its events.
 */
namespace EvteNex.DiffusionCore.Connection.Services
{
    using System;

    public class DiffusionReconnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Completed reports one past the limit, for example 11 of 10, because the timer callback
        /// post-increments the count before raising it.
        /// </summary>
        public int CurrentConnectionAttempt { get; private set; }

        public int MaxConnectionAttempts { get; private set; }

        public bool Enabled { get; private set; }

        public DiffusionReconnectionEventArgs(int connectionNumber, int maxConnectionAttempts, bool enabled)
        {
            this.CurrentConnectionAttempt = connectionNumber;
            this.MaxConnectionAttempts = maxConnectionAttempts;
            this.Enabled = enabled;
        }
    }
}
