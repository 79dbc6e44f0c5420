namespace EvteNex.DiffusionCore.Enums
{
    /// <summary>
    /// Specify the transport mechanism used by the client connection.
    /// </summary>
    public enum ClientTransportType
    {
        /// <summary>
        /// Plain TCP sockets.
        /// </summary>
        TCP,
        /// <summary>
        /// Encrypted TCP sockets with SSL.
        /// </summary>
        TCPSSL,
        /// <summary>
        /// Encrypted TCP sockets proxied via an HTTP gateway.
        /// </summary>
        TCPHTTPPROXIEDSSL,
        /// <summary>
        /// HTTP transport.
        /// </summary>
        HTTP,
        /// <summary>
        /// Encrypted HTTP transport.
        /// </summary>
        HTTPSSL,
        /// <summary>
        /// WebSocket transport.
        /// </summary>
        WEBSOCKET,
        /// <summary>
        /// Encrypted WebSocket transport.
        /// </summary>
        WEBSOCKETSSL,
        /// <summary>
        /// Transport is not applicable.
        /// </summary>
        NONE
    }
}
