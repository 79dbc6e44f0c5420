namespace EvteNex.DiffusionCore.Connection
{
	using System;

	using EvteNex.DiffusionCore.Exceptions;

	/// <summary>
	/// Stores the location of a Diffusion SSL HTTP server to connect to.
  /// </summary>
  [Serializable]
  public class HttpSslServerDetailsImpl : HttpServerDetailsImpl
  {
    /// <summary>
    /// Creates a new instance of <see cref="HttpSslServerDetailsImpl"/>.
    /// </summary>
    public HttpSslServerDetailsImpl() : base( TransportProtocol.HTTPSSL )
    {
		  // IsSecure is set before Url, though the Url setter does not read it.
		  IsSecure = true;
      Url = GetDefaultUrl();
    }
    /// <summary>
		/// Creates a new instance of <see cref="HttpSslServerDetailsImpl"/>.
    /// </summary>
    /// <param name="url">The <see cref="Uri"/> for the Diffusion server.</param>
		public HttpSslServerDetailsImpl( Uri url )
			: base( TransportProtocol.HTTPSSL )
    {
		  IsSecure = true;
		  Url      = url ?? GetDefaultUrl();
    }

    /// <summary>
		/// Creates a new instance of <see cref="HttpSslServerDetailsImpl"/>.
    /// </summary>
    /// <param name="urlSpec">A <see cref="string"/> representing the url for the Diffusion server.</param>
		public HttpSslServerDetailsImpl( string urlSpec )
			: base( TransportProtocol.HTTPSSL )
      {
		  IsSecure = true;

      try
      {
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
    public override Uri GetDefaultUrl()
    {
      try
      {
        // The default keeps the http scheme on port 8443; the secure flag comes from IsSecure, not
        // from the scheme.
        return new Uri("http://localhost:8443/diffusion/");
      }
      catch( Exception )
      {
        return null;
      }
    }
  }
}
