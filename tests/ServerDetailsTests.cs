/*
 * Checks that each URL scheme yields its own server-details type and connector, that malformed
 * URLs are refused, and that a file-backed loader either round-trips a server list or falls back
 * to a single localhost TCP entry. Every test instance works under its own random file prefix, and
 * Dispose asks BaseDetailsLoader.ClearAll to remove whatever was stored under it. The loader tests
 * save through one loader and read through a fresh one, so the asserted values come from the file
 * rather than from memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Persistence;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class ServerDetailsTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no hyphens; xUnit builds a new instance per
        /// test method, so each Fact starts with no stored file.
        /// </summary>
        private readonly string theFilePrefix = "ServerDetailsTests-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            BaseDetailsLoader.ClearAll(theFilePrefix);
        }

        /// <summary>
        /// Registers the details as the only host of a factory with no capabilities, an empty
        /// listener list and a null second argument, and returns whatever connector NextConnector
        /// picks for it; the cast means only ServerDetailsImpl subclasses can be passed.
        /// </summary>
        private static IDiffusionClientConnector ConnectorFor(IServerDetails details)
        {
            var factory = new ServerDetailsFactory { Capabilities = ConnectionCapabilities.NO_CAPABILITIES };
            factory.Add(new ServerDetailsHost(new List<IServerConnectionListener>(), null, (ServerDetailsImpl)details));
            return factory.NextConnector();
        }

        [Fact]
        public void EveryUrlSchemeGivesItsServerDetailsAndConnector()
        {
            // One URL per scheme; the assertions below depend on ServerDetails keeping the
            // argument order.
            var details = ConnectionFactory.CreateConnectionDetails(
                "dpt://h1:8080", "dpts://h2:8081", "http://h3:8082", "https://h4:8083", "ws://h5:8084", "wss://h6:8085")
                .ServerDetails;

            Assert.Equal(new[] { typeof(TcpServerDetailsImpl), typeof(TcpSslServerDetailsImpl), typeof(HttpServerDetailsImpl),
                                 typeof(HttpSslServerDetailsImpl), typeof(WebSocketServerDetailsImpl), typeof(WebSocketSSLServerDetailsImpl) },
                         details.Select(d => d.GetType()));
            // The flags alternate because each scheme pair is listed plain first, then its TLS
            // form.
            Assert.Equal(new[] { false, true, false, true, false, true }, details.Select(d => d.IsSecure));
            Assert.Equal(new[] { 8080, 8081, 8082, 8083, 8084, 8085 }, details.Select(d => d.Port));
            Assert.Equal("h1", details[0].Host);
            // None of the input URLs had a path, yet the HTTP and WebSocket forms end in
            // /diffusion/.
            Assert.Equal(new Uri("http://h3:8082/diffusion/"), details[2].Url);
            Assert.Equal(new Uri("wss://h6:8085/diffusion/"), details[5].Url);
            Assert.True(details.All(d => d.IsValidUrl()));

            Assert.Equal(new[] { typeof(DiffusionExternalClientTcpConnector), typeof(DiffusionExternalClientTcpSslConnector),
                                 typeof(DiffusionExternalClientHttpDuplexConnector), typeof(DiffusionExternalClientHttpSSLDuplexConnector),
                                 typeof(DiffusionExternalClientWebSocketConnector), typeof(DiffusionExternalClientWebSocketSSLConnector) },
                         details.Select(d => ConnectorFor(d).GetType()));
        }

        [Fact]
        public void AUrlWithoutAPortOrWithAnUnknownSchemeIsRejected()
        {
            // The first URL has no port and the second has an unknown scheme; in the third call
            // the second URL has no scheme, so the whole list is refused although its first entry
            // is valid.
            Assert.Throws<DiffusionAPIException>(() => ConnectionFactory.CreateServerDetails("dpt://h1"));
            Assert.Throws<DiffusionAPIException>(() => ConnectionFactory.CreateServerDetails("ftp://h1:21"));
            Assert.Throws<DiffusionAPIException>(() => ConnectionFactory.CreateConnectionDetails("dpt://h1:8080", "h2:8080"));
        }

        [Fact]
        public void TheLoaderSavesAServerListAndLoadsItBack()
        {
            var saver = new ServerDetailsLoader(theFilePrefix + ".dat");
            // Keys are display names and are kept in list order; the TCP entry also carries
            // credentials to check that they survive the file.
            saver.ServerDetails = new List<KeyValuePair<string, ServerDetailsImpl>>
            {
                new KeyValuePair<string, ServerDetailsImpl>("ws", (ServerDetailsImpl)ConnectionFactory.CreateServerDetails("ws://h5:8084")),
                new KeyValuePair<string, ServerDetailsImpl>("tcp", new TcpServerDetailsImpl("h1", 8080) { UserName = "u", Password = "p" })
            };
            saver.Save();

            // A second loader on the same file name, so nothing can be shared with saver except
            // the file itself.
            var loader = new ServerDetailsLoader(theFilePrefix + ".dat");
            Assert.True(loader.PreferenceFileExists());
            loader.Load();

            Assert.Equal(new[] { "ws", "tcp" }, loader.ServerDetails.Select(p => p.Key));
            var ws = loader.ServerDetails[0].Value;
            Assert.IsType<WebSocketServerDetailsImpl>(ws);
            Assert.Equal(new Uri("ws://h5:8084/diffusion/"), ws.Url);
            // The Id is kept across save and load rather than regenerated.
            Assert.Equal(saver.ServerDetails[0].Value.Id, ws.Id);
            var tcp = loader.ServerDetails[1].Value;
            // ToString gives host:port followed by the transport in brackets.
            Assert.Equal("h1:8080 [TCP]", tcp.ToString());
            Assert.Equal("u", tcp.UserName);
            Assert.Equal("p", tcp.Password);
        }

        [Fact]
        public void LoadingWithoutAFileOrFromAnUnreadableOneGivesTheDefaultServer()
        {
            var loader = new ServerDetailsLoader(theFilePrefix + ".dat");
            // The prefix is fresh, so no file exists yet.
            Assert.False(loader.PreferenceFileExists());
            loader.Load();
            // With nothing to read, Load yields exactly one entry, keyed by name, pointing at
            // localhost:8080 over TCP.
            Assert.Equal("TCP (localhost)", loader.ServerDetails.Single().Key);
            Assert.Equal("localhost:8080 [TCP]", loader.ServerDetails.Single().Value.ToString());

            // Writes a plain string where a server list is expected; Load below still ends with
            // the default entry instead of throwing.
            var other = new OtherLoader(theFilePrefix + ".dat", "not a server list");
            other.Save();
            loader = new ServerDetailsLoader(theFilePrefix + ".dat");
            loader.Load();
            Assert.Equal("TCP (localhost)", loader.ServerDetails.Single().Key);

            // Another program's type in the shared store is refused before any of its code runs.
            new OtherLoader(theFilePrefix + ".dat", new ForeignDetails()).Save();
            loader = new ServerDetailsLoader(theFilePrefix + ".dat");
            loader.Load();
            // The static flag stays false, meaning the OnDeserializing callback of ForeignDetails
            // was never reached.
            Assert.False(ForeignDetails.Read);
            Assert.Equal("TCP (localhost)", loader.ServerDetails.Single().Key);
        }

        /// <summary>
        /// A serializable type whose OnDeserializing callback sets a static flag, so the test can
        /// see whether deserializing it ever started.
        /// </summary>
        [Serializable]
        private class ForeignDetails
        {
            public static bool Read;

            [System.Runtime.Serialization.OnDeserializing]
            private void Reading(System.Runtime.Serialization.StreamingContext context) { Read = true; }
        }

        /// <summary>
        /// Writes something that is not a server list into the same file.
        /// </summary>
        private class OtherLoader : BaseDetailsLoader
        {
            /// <summary>
            /// Any object; it is written as-is in place of a server list.
            /// </summary>
            private readonly object theDetails;

            public OtherLoader(string fileName, object details) : base(fileName) { theDetails = details; }

            /// <summary>
            /// Uses the formatter and stream the base class supplies, so the file is laid out
            /// exactly as a real save would lay it out, only with different content.
            /// </summary>
            protected override void SerializeDetails(System.Runtime.Serialization.IFormatter formatter, System.IO.Stream stream)
            {
                formatter.Serialize(stream, theDetails);
            }
        }
    }
}
