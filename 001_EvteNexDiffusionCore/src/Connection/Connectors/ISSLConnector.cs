using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;

using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// Provides the interface to a SSL connector; an implementation needs to provide this facility to enable secure diffusion
    /// registration over an SSL socket.
    /// </summary>
    internal interface ISSLConnector
    {
        /// <summary>
        /// Gets the socket that the SSL information is written to.
        /// </summary>
        System.Net.Sockets.TcpClient Client
        {
            get;
        }

        /// <summary>
        /// Gets the diffusion client connector instance that the socket is connected to.
        /// </summary>
        EvteNex.DiffusionCore.Connection.Interfaces.IDiffusionClientConnector ClientConnector
        {
            get;
        }

        /// <summary>
        /// Gets the ATP Fast socket handler.
        /// </summary>
        EvteNex.DiffusionCore.Connection.Sockets.ClientSocket SocketHandler
        {
            get;
        }

        /// <summary>
        /// Create a registration buffer.
        /// </summary>
        /// <param name="data">client registration params</param>
        /// <returns>The buffer.</returns>
        ByteBuffer CreateSslRegistrationBuffer(String[] data);

        /// <summary>
        /// Verifies the initial response from the client connector after having sent out the SSL registration header.
        /// </summary>
        /// <param name="responseBuffer">the response buffer</param>
        /// <returns>true or false.</returns>
        bool VerifyInitialResponse(ByteBuffer responseBuffer);

        /// <summary>
        /// Gets the message handler.
        /// </summary>
        ISyncMessageHandler MessageHandler
        {
            get;
        }

    }
}
