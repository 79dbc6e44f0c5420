namespace EvteNex.DiffusionCore.Connection.Services
{
    using System;
    
    /// <summary>
    /// Event arguments for the ping service.
    /// </summary>
    public class PingServiceEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the number of pings.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="PingServiceEventArgs"/> class.
        /// </summary>
        /// <param name="count">
        /// The count.
        /// </param>
        public PingServiceEventArgs(int count)
        {
            // Carries the 1-based number of the ping just sent, matching the service's running
            // count.
            this.Count = count;
        }
    }
}
