using System;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// TCP connection details.
    /// </summary>
    [Serializable]
    public class TcpServerDetailsImpl : ServerDetailsImpl
    {
        /// <summary>
        /// The default constructor - setting the default protocol
        /// </summary>
        public TcpServerDetailsImpl(TransportProtocol protocol)
            : base(protocol)
        {
        }

        /// <summary>
        /// The defult host and port for this connection type are localhost and 0
        /// </summary>
        public TcpServerDetailsImpl()
            : this("localhost", 0)
        {
        }

        /// <summary>
        /// The standard host and port settings for this connection type
        /// </summary>
        /// <param name="host">The host of the Diffusion server</param>
        /// <param name="port">The port of the Diffusion server</param>
        public TcpServerDetailsImpl(String host, int port)
            : this(TransportProtocol.TCP, host, port)
        {
        }

        /// <summary>
        /// All host-and-port constructors end here. Host and port are stored as given, with no
        /// range check on the port.
        /// </summary>
        public TcpServerDetailsImpl(TransportProtocol protocol, String host, int port)
            : base(protocol)
        {
            Host = host;
            Port = port;
        }
    }

	/// <summary>
	/// Secure TCP details, defaulting to no host and port 8443.
	/// </summary>
	[Serializable]
    public class TcpSslServerDetailsImpl : TcpServerDetailsImpl
	{
        /// <summary>
        /// The default constructor - no host and port 8443
        /// </summary>
        public TcpSslServerDetailsImpl()
            : this(null, 8443)
        {
        }

        /// <summary>
        /// The standard host and port settings for this connection type
        /// </summary>
        /// <param name="host">The host of the Diffusion server</param>
        /// <param name="port">The port of the Diffusion server</param>
        public TcpSslServerDetailsImpl(String host, int port)
            : base(TransportProtocol.TCPSSL, host, port)
        {
            // The parameterless constructor chains through here, so every instance of this type is
            // marked secure.
            IsSecure = true;
        }
	}
}
