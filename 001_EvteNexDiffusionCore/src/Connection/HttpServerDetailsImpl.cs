namespace EvteNex.DiffusionCore.Connection
{
	using System;
	using System.ComponentModel;
	using Exceptions;

	/// <summary>
	/// Stores the location of a Diffusion server to connect to using the HTTP server definitions.
	/// </summary>
	[Serializable]
	public class HttpServerDetailsImpl : ServerDetailsImpl
	{
		#region Properties

		/// <summary>
		/// The url of the Diffusion server.
		/// It must not be <c>null</c> and must be well-formed.
		/// </summary>
		[Category( "Connection" )]
		[Description( "The url of the Diffusion server." )]
		public override Uri Url
		{
			get
			{
				return theUrl;
			}
			set
			{
				theUrl = value;
                if( !theUrl.IsFile )
                {
                    theUrl = new Uri( theUrl, "/diffusion/" );
                }
                }
            }

		/// <summary>
		/// The host of the Diffusion server.
		/// </summary>
		[Browsable( false )]
		public override string Host
		{
			get
			{
				// Host returns the full URL text, not just the host name; the value given to the
				// setter is stored but not returned.
				return Url.ToString();
			}
			set
			{
				base.Host = value;
			}
		}

		/// <summary>
		/// The port of the Diffusion server.
		/// </summary>
		[Browsable( false )]
		public override int Port
      {
        get
        {
          return Url.Port;
        }
        set
        {
          base.Port = value;
        }
      }

    #endregion

    /// <summary>
    /// Creates a new instance of <see cref="HttpServerDetailsImpl"/>.
    /// </summary>
    public HttpServerDetailsImpl( TransportProtocol protocol ) : base( protocol )
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="HttpServerDetailsImpl"/>.
    /// </summary>
    public HttpServerDetailsImpl() : base( TransportProtocol.HTTP )
    {
      Url = GetDefaultUrl();
    }

    /// <summary>
    /// Creates a new instance of <see cref="HttpServerDetailsImpl"/>.
    /// </summary>
    /// <param name="url">The <see cref="Uri"/> for the Diffusion server.</param>
    public HttpServerDetailsImpl( Uri url ) : base( TransportProtocol.HTTP )
    {
      Url = url ?? GetDefaultUrl();
    }

    /// <summary>
    /// Creates a new instance of <see cref="HttpServerDetailsImpl"/>.
    /// </summary>
    /// <param name="urlSpec">A <see cref="string"/> representing the url for the Diffusion server.</param>
    public HttpServerDetailsImpl( string urlSpec ) : base( TransportProtocol.HTTP )
    {
      try
      {
        // Any parse failure, including a null string, becomes a DiffusionAPIException.
        Url = new Uri( urlSpec );
      }
      catch( Exception )
      {
        throw new DiffusionAPIException( "Unable to create URL" );
      }
    }
    /// <summary>
    /// Get a default URL
    /// </summary>
    /// <returns></returns>
    public virtual Uri GetDefaultUrl()
    {
      try
      {
        return new Uri( "http://localhost:8080/diffusion/" );
      }
      catch( Exception )
      {
        return null;
      }
    }

    #region Object overrides

    /// <summary>
    /// Return a human-readable string summary of this HttpServerDetailsImpl instance.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      return string.Format( "{0} ({1})", Url, Protocol );
    }

    #endregion
  }
}
