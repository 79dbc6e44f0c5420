using System;
using System.Collections.Generic;
using System.Linq;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// Creates instances of various connection objects
    /// </summary>
    public static class ConnectionFactory
    {
        /// <summary>
        /// Create a connection details object
        /// </summary>
        /// <returns></returns>
        public static IConnectionDetails CreateConnectionDetails()
        {
            return new ConnectionDetailsImpl();
        }

        /// <summary>
        /// Create a connection details object from a list of server details objects
        /// </summary>
        /// <returns>connection details object populated with the provided server details list</returns>
        public static IConnectionDetails CreateConnectionDetails(List<IServerDetails> serverDetails)
        {
            return new ConnectionDetailsImpl(serverDetails);
        }

        /// <summary>
        /// Create a connection details from a list of urls
        /// </summary>
        /// <param name="urls">List of urls to build the connection details from</param>
        /// <returns>connection details object populated with server connection details from the provided urls</returns>
        public static IConnectionDetails CreateConnectionDetails(params string[] urls)
        {
            var details = new ConnectionDetailsImpl();
            // A null or empty url array gives details with the default empty server list.
            if (urls == null || urls.Length <= 0)
            {
                return details;
            }
            // One URL that fails to parse makes the whole call throw.
            var remoteDetails = urls.Select(CreateServerDetails).ToList();
            details.ServerDetails = remoteDetails;
            return details;
        }

        /// <summary>
        /// Create a connection details from a list of server urls
        /// </summary>
        /// <param name="serverDetails">List of ServerDetail objects</param>
        /// <returns>a populated connection details from the server details list</returns>
        public static IConnectionDetails CreateConnectionDetails(params IServerDetails[] serverDetails)
        {
            IConnectionDetails details = new ConnectionDetailsImpl();

            if (serverDetails == null || serverDetails.Length <= 0)
            {
                return details;
            }
            // The array is copied into a new list, so later changes to the array do not affect the
            // details.
            var remoteDetails = new List<IServerDetails>();
            remoteDetails.AddRange(serverDetails);
            details.ServerDetails = remoteDetails;

            return details;
        }

        /// <summary>
        /// Create a Load of Server details from a url 
        /// </summary>
        /// <param name="url">url to build host/port combos etc from</param>
        /// <returns>populated server details object parsed from url</returns>
        public static IServerDetails CreateServerDetails(string url)
        {

            ServerDetailsImpl serverDetails;

            try
            {
                // Splits on every colon. A URL needs at least scheme, //host and port, so three or
                // more parts.
                var urlParts = url.Split(new[] { ':' });

                if (urlParts.Length < 3)
                {
                    throw new DiffusionAPIException("Invalid URL: " + url);
                }

                var scheme = urlParts[0];
                // urlParts[1] must begin with "//", which is stripped to leave the host.
                var host = GetClearHost(urlParts[1]);

                switch (scheme)
                {
                    case "dpt":
                        // The TCP schemes take the port from the third part. The HTTP and
                        // WebSocket types are given the whole URL instead.
                        serverDetails = new TcpServerDetailsImpl(host, Convert.ToInt32(urlParts[2]));
                        break;
                    case "dpts":
                        serverDetails = new TcpSslServerDetailsImpl(host, Convert.ToInt32(urlParts[2]));
                        break;
                    case "http":
                        serverDetails = new HttpServerDetailsImpl(url);
                        break;
                    case "https":
                        serverDetails = new HttpSslServerDetailsImpl(url);
                        break;
                    case "ws":
                        serverDetails = new WebSocketServerDetailsImpl(url);
                        break;
                    case "wss":
                        serverDetails = new WebSocketSSLServerDetailsImpl(url);
                        break;
                    default:
                        throw new DiffusionAPIException("Invalid scheme: " + scheme);
                }

                // This must come before SetHostAndPort. Uri parsing throws on malformed URLs, and
                // that is caught below.
                serverDetails.Url = new Uri(url);
                serverDetails.SetHostAndPort();
                return serverDetails;
            }
            catch (Exception)
            {
                throw new DiffusionAPIException("Invalid URL: " + url);
            }
        }

        private static string GetClearHost(string host)
        {
            if (!string.IsNullOrEmpty(host) && host.StartsWith("//"))
            {
                return host.Substring(2);
            }

            throw new DiffusionAPIException("Invalid Diffusion URL host: " + host);
        }
    }
}
