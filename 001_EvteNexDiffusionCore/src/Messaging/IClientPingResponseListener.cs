using EvteNex.DiffusionCore.Messaging.Ping;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Defines an interface for receiving ping responses sent from a client.
    /// </summary>
    public interface IClientPingResponseListener
    {
            /// <summary>
            /// Called when a ping response from a client has been received.
            /// </summary>
            /// <param name="client"> The client that the ping originated from.</param>
            /// <param name="response">The <see cref="ClientPingMessageImpl"/> which holds the response from the client.</param>
            void ClientPingResponse(IClientConnection client, ClientPingMessageImpl response);
    }
}
