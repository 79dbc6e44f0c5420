// Stand-in for the public services IpLocator calls (the current address page and the GeoBytes and
// Cdyne location services), for tests and trial runs. It answers plain HTTP on 127.0.0.1 in the
// forms IpLocator reads, computed from each request: the caller's address, or the address asked
// about. The location fields it cannot know stay empty. The DNS probe needs no stand-in: point it
// at a local name such as "localhost".
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace IpLocatorStandIn
{
    /// <summary>
    /// Answers IpLocator's three kinds of request on http://127.0.0.1:Port/ until disposed.
    /// </summary>
    public sealed class IpServices : IDisposable
    {
        /// <summary>The GeoBytes fields IpLocator reads; only "ipaddress" is known here.</summary>
        private static readonly string[] theGeoBytesFields =
        {
            "ipaddress", "countryid", "country", "fips", "iso2", "iso3", "ison", "internet", "comment", "regionid",
            "region", "code", "adm", "cityid", "city", "latitude", "longitude", "timezone", "dmaid", "dma", "market",
            "certainty", "locationcode"
        };

        /// <summary>The Cdyne fields IpLocator reads; only "IP" is known here.</summary>
        private static readonly string[] theCdyneFields =
        {
            "IP", "City", "StateProvince", "Country", "Latitude", "Longitude", "AreaCode", "Certainty"
        };

        private readonly HttpListener theListener = new HttpListener();

        /// <summary>
        /// Starts listening on the given loopback port; 0 picks a free one.
        /// </summary>
        public IpServices(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            Port = port;
            theListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            theListener.Start();
            new Thread(Serve) { IsBackground = true, Name = "IpServices" }.Start();
        }

        /// <summary>The port listened on.</summary>
        public int Port { get; private set; }

        /// <summary>"127.0.0.1:Port", the host to give IpLocator for its three HTTP services.</summary>
        public string Host
        {
            get { return "127.0.0.1:" + Port; }
        }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            theListener.Close();
        }

        private void Serve()
        {
            while (theListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = theListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// /IpLocator.htm is the GeoBytes service, .../ResolveIP the Cdyne one, any other path the
        /// address page.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string caller = request.RemoteEndPoint.Address.ToString();
            string path = request.Url.AbsolutePath;
            string body;

            if (path.Equals("/IpLocator.htm", StringComparison.OrdinalIgnoreCase))
            {
                body = Xml("geobytes", theGeoBytesFields, request.QueryString["IpAddress"] ?? caller);
            }
            else if (path.EndsWith("/ResolveIP", StringComparison.OrdinalIgnoreCase))
            {
                body = Xml("IPInformation", theCdyneFields, request.QueryString["ipAddress"] ?? caller);
            }
            else
            {
                body = "<html><head><title>Current IP Check</title></head><body>Current IP Address: "
                       + caller + "</body></html>";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = body.StartsWith("<html>") ? "text/html" : "text/xml";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The first field holds the address; the others stay empty.</summary>
        private static string Xml(string root, string[] fields, string address)
        {
            return new XElement(root, fields.Select(f => new XElement(f, f == fields[0] ? address : ""))).ToString();
        }
    }
}
