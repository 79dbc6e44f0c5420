namespace EvteNex.DiffusionCore.Connection
{
  using System;
  using System.ComponentModel;
  using System.Net;
  using System.Net.Security;
  using ExtensionMethods;
  using Exceptions;
  using Logging;
  using Messaging.Topic;
  using PropertyHandlers;

  /// <summary>
  /// Stores details of the Diffusion server to connect to.
  /// </summary>
  [Serializable]
  public abstract class ServerDetailsImpl : ICloneable, IServerDetails
  {
    #region Properties

    /// <summary>
    /// This connection's unique identifier.
    /// </summary>
    [Browsable( false )]
    public Guid Id { get; private set; }

    /// <summary>
    /// The timeout for connection attempts.
    /// </summary>
    [Category( "Connection" )]
    [Description( "Sets the timeout for connection attempts." )]
    [DisplayName( "Connection timeout" )]
    public int ConnectionTimeout { get; set; }

    /// <summary>
    /// The protocol <see cref="TransportProtocol">type</see>.
    /// </summary>
    [Description( "The connection's protocol type." )]
    [DisplayName( "Protocol type" )]
    [Browsable( false )]
    [Category( "Connection" )]
    public TransportProtocol Protocol { get; set; }

    /// <summary>
    /// The TCP keepalive interval.
    /// </summary>
    [Description( "Sets the TCP keepalive interval; this is useful for detecting connectivity outages." )]
    [Category( "Connection" )]
    [DisplayName( "TCP keepalive interval" )]
    public int TcpKeepAliveInterval { get; set; }

    /// <summary>
    /// Value indicating if the TCP nodelay setting is enabled
    /// </summary>
    /// <remarks>http://msdn.microsoft.com/en-us/library/system.net.sockets.tcplistener.server.aspx</remarks>
    [Category( "Connection" )]
    [Description( "Specifies whether the stream Socket is using the Nagle algorithm." )]
    [DisplayName( "TCP nodelay" )]
    public bool TcpNoDelay { get; set; }

    /// <summary>
    /// The url of the Diffusion server.
    /// It must not be <c>null</c> and must be well-formed.
    /// </summary>
    [Description( "The url of the Diffusion server." )]
    [Category( "Connection" )]
    public virtual Uri Url
    {
      get
      {
        return theUrl;
      }

      // Setting the Url also updates Host and Port. A parse error is logged, not thrown, so the
      // Url is stored even when Host and Port stay unchanged.
      set
      {
        theUrl = value;

        try
        {
          SetHostAndPort();
        }
        catch( Exception ex )
        {
          LogService.Error( "Unable to set Url: " + ex );
        }
      }
    }

    /// <summary>
    /// The host of the Diffusion server.
    /// </summary>
    [Category( "Connection" )]
    [Browsable( false )]
    [Description( "The host of the Diffusion server." )]
    public virtual string Host { get; set; }

    /// <summary>
    /// The port of the Diffusion server.
    /// </summary>
    [Browsable( false )]
    [Category( "Connection" )]
    [Description( "The port of the Diffusion server." )]
    public virtual int Port { get; set; }

    /// <summary>
    /// The (optional) local socket address.
    /// </summary>
    [Category( "Connection" )]
    [Description( "The (optional) local socket address." )]
    [Browsable( false )]
    public IPEndPoint LocalSocketAddress { get; set; }

    /// <summary>
    /// The credentials specified when this
    /// ServerDetailsImpl instance was initialised.
    /// </summary>
    [Browsable( false )]
    public Credentials Credentials
    {
      get
      {
        return theCredentials;
      }
      set
      {
        theCredentials = value;
      }
    }

    /// <summary>
    /// Set the topics that are sent when login occurs.
    /// </summary>
    /// <param name="topics">A set of topics..</param>
    public void SetTopics( TopicSet topics )
    {
      theTopics = topics;
    }

    /// <summary>
    /// Set the topics that are sent when login occurs.
    /// </summary>
    /// <param name="topics">A set of topics.</param>
    public void SetTopics( params string[] topics )
    {
      theTopics = new TopicSet( topics );

      // An empty list is stored as null, so GetTopics returns null and never an empty set.
      if( theTopics.IsEmpty )
      {
        theTopics = null;
      }
    }

    /// <summary>
    /// Return the user-specified topics that are to be subscribed to once login
    /// has completed.
    /// </summary>
    /// <returns></returns>
    public TopicSet GetTopics()
    {
      return theTopics;
    }

    /// <summary>
    /// The 'human readable' name for the connection details.
    /// </summary>
    [Description( "The 'human readable' name for the connection details." )]
    [Category( "Abstract" )]
    public string Name { get; set; }

    /// <summary>
    /// The username for the credentials to use when logging in.
    /// </summary>
    [Category( "Credentials" )]
    [DisplayName( "User name" )]
    [Description( "The user name for the credentials to use when logging into the Diffusion server." )]
    public string UserName
    {
      get
      {
        // UserName and Password forward to Credentials, so assigning null to Credentials makes
        // both throw.
        return Credentials.UserName;
      }

      set
      {
        Credentials.UserName = value;
      }
    }

    /// <summary>
    /// The password for the credentials to use when logging in.
    /// </summary>
    [Description( "The password for the credentials to use when logging into the Diffusion server." )]
    [PasswordPropertyText( true )]
    [Category( "Credentials" )]
    public string Password
    {
      get
      {
        return Credentials.Password;
      }

      set
      {
        Credentials.Password = value;
      }
    }

    /// <summary>
    /// Automatically acknowledge 'ack type' messages received from the server.
    /// </summary>
    [Category( "Misc" )]
    [DisplayName( "Auto acknowledge" )]
    [Description( "Determines whether to automatically acknowledge 'ack type' messages sent from the Diffusion server." )]
    public bool AutoAcknowledge { get; set; }

    /// <summary>
    /// The input buffer size.
    /// </summary>
    [Browsable( false )]
    public int InputBufferSize
    {
      // -1 means use the maximum message size from APIProperties.
      get
      {
        // e.g. set to be -1
        if( theInputBufferSize == -1 )
        {
          return APIProperties.GetMaximumMessageSize();
        }
        else
        {
          return theInputBufferSize;
        }
      }

      set
      {
        // Values from 0 up to the minimum max message size are ignored and leave the old value.
        // Any negative value resets to -1.
        if( value >= Messaging.MessageUtils.minimumMaxMessageSize )
        {
          theInputBufferSize = value;
        }
        else if( value < 0 )
        {
          theInputBufferSize = -1;
        }
      }
    }

    /// <summary>
    /// Get/set whether the Diffusion connection is to be secure or not.
    /// Secure connections require a certificate to be present on
    /// the server for the connection protocol type.
    /// </summary>
    [Browsable( false )]
    public bool IsSecure { get; set; }

    /// <summary>
    /// Get/set a callback used for external servers to play certificate.
    /// </summary>
#pragma warning disable 618
    [Browsable( false )]
    public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }
#pragma warning restore 618

    /// <summary>
    /// Get/set a callback that can be called to determine client-side
    /// certificates to use for secure connections.
    /// </summary>
#pragma warning disable 618
    [Browsable( false )]
    public LocalCertificateSelectionCallback LocalCertificateSelectionCallback { get; set; }
#pragma warning restore 618

    /// <summary>
    /// The output buffer size.
    /// </summary>
    [Browsable( false )]
    public int OutputBufferSize
    {
      get
      {
        // e.g. set to be -1
        if( theOutputBufferSize < 0 )
        {
          return APIProperties.GetMaximumMessageSize();
        }
        else
        {
          return theOutputBufferSize;
        }
      }

      set
      {
        if( value >= Messaging.MessageUtils.minimumMaxMessageSize )
        {
          theOutputBufferSize = value;
        }
        else if( value < 0 )
        {
          theOutputBufferSize = -1;
        }
      }
    }

    /// <summary>
    /// How long (in milliseconds) to wait for writes to complete before aborting
    /// and cleaning up the connection.
    /// The default is -1, indicating "to be decided by us".
    /// </summary>
    [Browsable( false )]
    public long WriteTimeout { get; set; }

    #endregion

    #region Attributes

    /// <summary>
    /// The <see cref="Credentials"/> for logging into a diffusion server.
    /// </summary>
    private Credentials theCredentials = new Credentials();
    private int theInputBufferSize  = -1;
    private int theOutputBufferSize  = -1;
    #endregion

    /// <summary>
    /// Creates a new instance of <see cref="ServerDetailsImpl"/>.
    /// </summary>
    protected ServerDetailsImpl( TransportProtocol protocol )
    {
      // Defaults: unset write timeout, 1000 ms keepalive, Nagle on, and a 5000 ms connection
      // timeout, which gives a 10000 ms SSL read timeout.
      WriteTimeout     = -1;
      Protocol         = protocol;
      TcpKeepAliveInterval = 1000;
      TcpNoDelay       = false;
      ConnectionTimeout = 5000;

      GenerateGuid();
    }

    /// <summary>
    /// Parses the <see cref="Url"/> to store its individual parts.
    /// Note that it strips off any protocol specification - for example if the
    /// url is "http://example.com" then the <see cref="Host"/> value becomes "example.com".
    /// Note that this <see cref="ServerDetailsImpl"/> is changed by this method.
    /// </summary>
    public virtual void SetHostAndPort()
    {
      if( Url != null )
      {
        Host = Url.Host;
        Port = Url.Port;
      }
    }

    /// <summary>
    /// Checks if this server details object has a valid URL.
    /// </summary>
    /// <returns></returns>
    public bool IsValidUrl()
    {
      // Ports must be from 1 to 65534; 65535 is rejected by the strict less-than check.
      return Url != null &&
             Uri.IsWellFormedUriString( Url.ToString(),
                                        UriKind.RelativeOrAbsolute ) &&
             ( Url.Port > 0 && Url.Port < 65535 );
    }

    /// <summary>
    /// Generate a new pseudo-unique GUID for this object.
    /// </summary>
    private void GenerateGuid()
    {
      Id = Guid.NewGuid();
    }

    /// <summary>
    /// Member-wise clone of this ServerDetailsImpl object "in depth". The copy will have
    /// a unique GUID.
    /// </summary>
    /// <returns></returns>
    public object Clone()
    {
      // The deep copy would carry the same Id, so a fresh Guid is made for the copy.
      var clone = this.DeepClone();

      var serverDetails = clone as ServerDetailsImpl;
      if( serverDetails != null )
      {
        serverDetails.GenerateGuid();
      }

      return clone;
    }

    /// <summary>
    /// Return a human-readable string representation for this ServerDetailsImpl instance.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      return string.Format( "{0}:{1} [{2}]", Host, Port, Protocol );
    }

    #region Attributes

    /// <summary>
    /// Stores the topics that are subscribed to when the control client logs in.
    /// </summary>
    private TopicSet theTopics;

    /// <summary>
    /// The url of the server.
    /// </summary>
    protected Uri theUrl;

    #endregion
  }
}
