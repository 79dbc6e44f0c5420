/*
 * Read-only event data pairing a connection attempt number with the maximum number of reconnection
 * attempts, both set only by the constructor.
 */
namespace EvteNex.DiffusionCore.Connection.Services
{
    using System;

    public class DiffusionConnectionServiceEventArgs : EventArgs
    {
        public int CurrentConnectionAttempt { get; private set; }

        public int MaxReconnectionAttempts { get; private set; }

        public DiffusionConnectionServiceEventArgs(int connectionNumber, int maxReconnects)
        {
            this.CurrentConnectionAttempt = connectionNumber;
            this.MaxReconnectionAttempts = maxReconnects;
        }
    }
}
