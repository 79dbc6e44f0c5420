using System;
using System.Linq;
using System.ComponentModel;
using System.Net.Security;
using System.Net;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// Settings for one server. Attributes mark which members show in a property grid, and
    /// Browsable(false) hides a member from it.
    /// </summary>
    public interface IServerDetails
    {

        /// <summary>
        /// Gets a unique, immutable id representing this object.
        /// </summary>
        [Browsable(false)]
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the maximum length of time (in milliseconds) that a client should
        /// wait for a server's response when establishing a connection before
        /// giving up and assuming failure.
        /// </summary>
        [Category("Connection")]
        [DisplayName("Connection timeout")]
        [Description("Sets the timeout for connection attempts.")]
        int ConnectionTimeout { get; set; }

        /// <summary>
        /// Gets or sets the protocol type.
        /// </summary>
        [DisplayName("Protocol type")]
        [Description("The connection's protocol type.")]
        [Category("Connection")]
        [Browsable(false)]
        TransportProtocol Protocol
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the TCP keepalive timeout; this is useful for detecting
        /// connectivity outages.
        /// </summary>
        [DisplayName("TCP keepalive interval")]
        [Description("Sets the TCP keepalive interval; this is useful for detecting connectivity outages.")]
        [Category("Connection")]
        int TcpKeepAliveInterval { get; set; }

        /// <summary>
        /// Gets or sets the url of the Diffusion server.
        /// </summary>
        [Description("The url of the Diffusion server.")]
        [Category("Connection")]
        Uri Url
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the host address (extracted form the URL that was set) of the server.
        /// </summary>
        [Description("The host of the Diffusion server.")]
        [Browsable(false)]
        [Category("Connection")]
        string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the host port (extracted form the URL that was set) of the server.
        /// </summary>
        [Description("The port of the Diffusion server.")]
        [Browsable(false)]
        [Category("Connection")]
        int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the socket address to use for the local socket.
        /// </summary>
        [Category("Connection")]
        [Browsable(false)]
        [Description("The (optional) local socket address.")]
        IPEndPoint LocalSocketAddress 
        { 
            get; 
            set;
        }



        /// <summary>
        /// Gets or sets the credentials to use for the server.
        /// </summary>
        [Browsable(false)]
        Credentials Credentials
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the topics to subscribe to.
        /// </summary>
        /// <param name="topics">The <see cref="TopicSet"/>.</param>
        void SetTopics(TopicSet topics);

        /// <summary>
        /// Sets the topics to subscribe to.
        /// </summary>
        /// <param name="topics">The string array.</param>
        void SetTopics(params string[] topics);

        /// <summary>
        /// Gets the topics.
        /// </summary>
        TopicSet GetTopics();

        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        [Description("The 'human readable' name for the connection details.")]
        [Category("Abstract")]
        string Name
        {
            get;
            set;
        }

        #region IDiffusionProperies

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        [DisplayName("User name")]
        [Category("Credentials")]
        [Description("The user name for the credentials to use when logging into the Diffusion server.")]
        String UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        [PasswordPropertyText(true)]
        [Description("The password for the credentials to use when logging into the Diffusion server.")]
        [Category("Credentials")]
        String Password
        {
            get;
                set;
        }

        /// <summary>
        /// Gets or sets any instruction to auto-acknowledge topic's messages.
        /// </summary>
        [Category("Misc")]
        [Description("Determines whether to automatically acknowledge 'ack type' messages sent from the Diffusion server.")]
        [DisplayName("Auto acknowledge")]
        bool AutoAcknowledge
        {
            get;
            set;
        }

        #endregion
        #region Diffusion propery included
        [Browsable(false)]
        int InputBufferSize
        {
            get;
            set;
        }

        [Browsable(false)]
        int OutputBufferSize
        {
            get;
            set;
        }

        /// <summary>
        /// WriteTimeout is a long, while ConnectionTimeout is an int.
        /// </summary>
        [Browsable(false)]
        long WriteTimeout
        {
            get;
            set;
        }

        [Browsable(false)]
        bool IsSecure
        {
            get;
            set;
        }

        /// <summary>
        /// Callbacks are used by an SSL stream to check the server certificate and choose a client
        /// certificate. They matter only when IsSecure is set.
        /// </summary>
        [Browsable(false)]
        RemoteCertificateValidationCallback RemoteCertificateValidationCallback
        {
            get;
            set;
        }

        [Browsable(false)]
        LocalCertificateSelectionCallback LocalCertificateSelectionCallback
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Set the host and port from the URL only if an SSL connection.
        /// </summary>
        void SetHostAndPort();

        /// <summary>
        /// Tests if the server's URL is valid.
        /// </summary>
        /// <returns>True if valid; false otherwise.</returns>
        bool IsValidUrl();

        /// <summary>
        /// Create a deep copy of the ServerDetails object.
        /// </summary>
        /// <returns>The cloned object.</returns>
        object Clone();

    }

    /// <summary>
    /// Defines constants used to describe the 
    /// (client) side state of a connection with a Diffusion server.
    /// </summary>
    public enum ServerConnectionState
    {
        /// <summary>
        /// None.
        /// </summary>
        None,

        /// <summary>
        /// Associated connection has been aborted.
        /// </summary>
        Aborted,

        /// <summary>
        /// Associated connection has been closed.
        /// </summary>
        Closed,

        /// <summary>
        /// Associated connection has been closed explicitly by the client.
        /// </summary>
        ExplicitlyClosed,

        /// <summary>
        /// Associated connection is open.
        /// </summary>
        Connected,

        /// <summary>
        /// Associated connection has failed.I.e. a failed response has
        /// been received from the server.
        /// </summary>
        Failed,

        /// <summary>
        /// Associated connection attempt has been refused by the server.
        /// </summary>
        Refused,

        /// <summary>
        /// Associated connection has been rejected by the server. This is
        /// typically due to incorrect credentials.
        /// </summary>
        Rejected,

        /// <summary>
        /// Associated connection has been reset.
        /// </summary>
        Reset,

        /// <summary>
        /// Associated connection has been lost.
        /// </summary>
        Lost,

        /// <summary>
        /// The client has established another connection with the same client id.
        /// </summary>
        ClientHasReconnected,

        /// <summary>
        /// The server connection state should be derived from the state of the <see cref="ClientSocket"/>.
        /// </summary>
        DeriveFromSocketState,

        /// <summary>
        /// Number of bytes read from the server was zero bytes. This is an odd artefact seen and usually infers that there is a transport 
        /// problem. A decent stab at a definition based on empirical evidence.
        /// </summary>
        ZeroBytesReceived
    }

    /// <summary>
    /// Defines the protocol type to use.
    /// </summary>
    public enum TransportProtocol
    {
        /// <summary>
        /// TCP protocol type
        /// </summary>
        TCP,

        /// <summary>
        /// TCP protocol type using the SSL moniker.
        /// </summary>
        TCPSSL,

        /// <summary>
        /// HTTP protocol type
        /// </summary>
        HTTP,

        /// <summary>
        /// HTTP protocol type using the SSL moniker.
        /// </summary>
        HTTPSSL,

        /// <summary>
        /// WEBSOCKET protocol type
        /// </summary>
        WEBSOCKET,

        /// <summary>
        /// WEBSOCKET protocol type using the SSL moniker.
        /// </summary>
        WEBSOCKETSSL
    }

}
