using System.Collections.ObjectModel;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// Base interface for 'listeners' of the low level connector (the extension of IDiffusionBaseConnector by IDiffusionClientConnector for example).
    /// </summary>
    public interface IDiffusionListenerBase
    {
        /// <summary>
        /// This must return a list of <see cref="IServerConnectionListener"/>(s) if these are being used, null otherwise.
        /// </summary>
        ReadOnlyCollection<Connection.Interfaces.IServerConnectionListener> ServerConnectionListeners { get; }

        /// <summary>
        /// This must return the current server ping listener handling pings from the server if set, or null otherwise.
        /// </summary>
        Connection.Interfaces.IServerPingResponseListener PingListener { get; set; }

        /// <summary>
        /// Acknowledgement callbacks go through this listener. It may be null when none is set.
        /// </summary>
        Messaging.Ack.IServerAckListener AckListener { get; set; }
    }
}
