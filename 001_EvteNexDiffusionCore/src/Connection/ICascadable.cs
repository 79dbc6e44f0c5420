using System;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// A connector that can cascade between server details.
    /// </summary>
    public interface ICascadable
    {
        /// <summary>
        /// When true, a cascade restores the previous subscriptions on the new server.
        /// </summary>
        bool RestoreState
        {
            get;
            set;
        }

        /// <summary>
        /// Raised when new server details have been picked during cascading.
        /// </summary>
        event EventHandler<ServerDetailsEventArgs> ConnectionDetailsAcquired;

        /// <summary>
        /// Raised when the cascading service stops.
        /// </summary>
        event EventHandler<EventArgs> ConnectionServiceStopped;
    }
}
