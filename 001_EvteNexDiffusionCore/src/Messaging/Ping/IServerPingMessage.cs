namespace EvteNex.DiffusionCore.Messaging.Ping
{
    /// <summary>
    /// Server reply to a ping.
    /// </summary>
    public interface IServerPingMessage
    {
        /// <summary>
        /// Gets or sets an <code>Integer</code> which is the reported queue size in the
        /// server at the time the ping response was sent to the client.
        /// </summary>
        int QueueSize { get; set; }
    }
}
