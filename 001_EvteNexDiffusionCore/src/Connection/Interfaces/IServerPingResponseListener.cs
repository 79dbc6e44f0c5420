using EvteNex.DiffusionCore.Messaging.Ping;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    /// <summary>
    /// Interface for clients to receive response messages from the server regarding ping requests.
    /// </summary>
    public interface IServerPingResponseListener
    {
        /// <summary>
        /// Called when response from a ping request has been received from the server.
        /// </summary>
        /// <param name="clientId">The client id requesting the ping response. Use  <see cref="ClientId"/> method to obtain the id.</param>
        /// <param name="message">The server response to ping request</param>
        void ServerPingResponse(string clientId, IServerPingMessage message);
    }
}
