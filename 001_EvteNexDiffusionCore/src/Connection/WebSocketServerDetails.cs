/*
 * Holds WebSocket connection details whose URL setter rewrites every non-file URI to the
 * /diffusion/ path of the same host and port, so each constructor that takes a URL ends up with
 * that path. SetHostAndPort marks the details secure when the scheme matches the secure WebSocket
 * scheme. GetOrigin builds an http origin from Host and Port once and caches it. The SSL subclass
 * differs only in the protocol it records.
 */
using System;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// WebSocket connection details.
    /// </summary>
    [Serializable]
    public class WebSocketServerDetailsImpl : ServerDetailsImpl
    {
        public WebSocketServerDetailsImpl(String url, TransportProtocol protocol)
            : base(protocol)
        {
            Url = new Uri(url);
        }

        public WebSocketServerDetailsImpl()
            : base(TransportProtocol.WEBSOCKET)
        {
            try
            {
                Url = new Uri("ws://localhost:8080");
            }
            catch (Exception)
            {
                return;
            }
        }

        public WebSocketServerDetailsImpl(String url)
            : base(TransportProtocol.WEBSOCKET)
        {
            Url = new Uri(url);
        }

        public WebSocketServerDetailsImpl(Uri url)
            : base(TransportProtocol.WEBSOCKET)
        {
            Url = url;
        }

        /// <summary>
        ///	The location of the Diffusion server.
        /// </summary>
        [System.ComponentModel.Description("The url of the Diffusion server.")]
        [System.ComponentModel.Category("Connection")]
        public override Uri Url
        {
            get
            {
                return theUrl;
            }
            set
            {
                theUrl = value;

                if (!theUrl.IsFile)
                    theUrl = new Uri(theUrl, "/diffusion/");
            }
        }

        public override void SetHostAndPort()
        {
            base.SetHostAndPort();

            // Sort the security!
            if (Url.Scheme.ToLower().Equals(WebSocketConstants.secureSchema))
            {
                IsSecure = true;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Url, Protocol);
        }
        private string theOrigin;
		
        /// <returns>Origin</returns>
        public string GetOrigin()
        {
            return theOrigin ?? (theOrigin = "http://" + Host + ":" + Port);
        }
    }

	[Serializable]
    public class WebSocketSSLServerDetailsImpl : WebSocketServerDetailsImpl
    {
		public WebSocketSSLServerDetailsImpl()
        {
         Protocol = TransportProtocol.WEBSOCKETSSL;   
        }

        public WebSocketSSLServerDetailsImpl(String url, TransportProtocol protocol = TransportProtocol.WEBSOCKETSSL)
            : base(url, protocol)
        {}
        
        public WebSocketSSLServerDetailsImpl(String url) : base(url, TransportProtocol.WEBSOCKETSSL)
        { }
    }
}
