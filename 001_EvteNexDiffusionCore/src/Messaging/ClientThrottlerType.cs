namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Defines the types of throttling that can take place for a client.
    /// </summary>
    public enum ClientThrottlerType
    {
        /// <summary>
        /// Defines a throttler where the server should send no more than the specified limit of messages per second to a client.
        /// </summary>
        MessagesPerSecond,

        /// <summary>
        /// Defines a throttler where the server should send messages carrying a maximum aggregated amount of data per second to a client.
        /// </summary>
        BytesPerSecond,

        /// <summary>
        /// Defines a throttler where the server should send no more than one message every specified interval to a client.
        /// </summary>
        MessageInterval
    }
}
