namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// A throttler can attached to a queue to allow the rate at which objects are removed from the queue to be controlled. For example, a throttler may limit the retrieval
    /// rate to a certain maximum number of objects per second.
    /// </summary>
    public interface IClientThrottler
    {
        /// <summary>
        /// The type of this throttler.
        /// </summary>
        ClientThrottlerType Type { get; }

        /// <summary>
        /// The limit set on this throttler. The meaning of this limit depends on the type of the throttler.
        /// </summary>
        int Limit { get; }
    }

}
