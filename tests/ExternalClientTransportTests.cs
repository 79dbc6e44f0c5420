/*
 * Repeats one client life cycle over five transports against a StandIn server that accepts user u
 * with password p. Each scheme is paired with the TransportType name the client must report. The
 * client is built, connected and read through the shared helpers of ExternalClientTests. A second
 * theory covers dpt, http and ws when the server splits its connection reply, and checks only that
 * the connection completes.
 */
using System.Collections.Concurrent;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>
    /// ExternalClient over TLS TCP, HTTP, HTTPS, WebSocket and WebSocket TLS against the stand-in:
    /// each transport connects with credentials, receives, sends bytes, takes a listener, comes
    /// back after an abort with Reconnect, hears a topic removed, closes, and reports a rejection.
    /// </summary>
    public class ExternalClientTransportTests
    {
        [Theory]
        [InlineData("dpts", "TCPSSL")]
        [InlineData("http", "HTTP")]
        [InlineData("https", "HTTPSSL")]
        [InlineData("ws", "WEBSOCKET")]
        [InlineData("wss", "WEBSOCKETSSL")]
        public void ConnectsReceivesSendsReconnectsClosesAndIsRejected(string scheme, string transport)
        {
            using (var server = StandIn.Start(s => s.Users["u"] = "p"))
            {
                // Published before connecting, so the client's subscription to A receives its
                // current value 1 at once.
                server.Publish("A", "1");
                var messages = new BlockingCollection<ITopicMessage>();
                var client = ExternalClientTests.Client(StandIn.Details(server, scheme), messages);
                client.Credentials = new Credentials("u", "p");
                ExternalClientTests.Connected(server, client, "A");
                Assert.Equal(transport, client.TransportType);
                Assert.Equal("A=1", ExternalClientTests.Text(ExternalClientTests.Next(messages)));

                var raw = client.CreateDeltaMessage("B");
                raw.Put("raw");
                // SendBytes takes a message already written to bytes; the server must see it on
                // topic B with its body intact.
                client.SendBytes(((MessageImpl)raw).GetBufferForWriting(null).Bytes);
                Assert.Equal("raw", server.WaitForMessage(m => m.Topic == "B").BodyText);

                var actions = new BlockingCollection<string>();
                // This listener is added before the abort, and it must still fire after Reconnect.
                client.AddTopicListener(m => actions.Add(ExternalClientTests.Text(m)), new TopicSet("A"), null);
                string id = client.ClientId;
                var states = new BlockingCollection<ServerConnectionState>();
                // Records the state of each disconnect: first Aborted from the server, later
                // ExplicitlyClosed from Close.
                client.DiffusionServerDisconnected += (s, e) => states.Add(e.ConnectionState.ServerState.Value);
                server.AbortClients();
                Assert.Equal(ServerConnectionState.Aborted, ExternalClientTests.Next(states));

                // Reconnect resumes the same client: the ClientId is unchanged and topic A's value
                // reaches the listener again.
                ExternalClientTests.Connected(server, client, () => client.Reconnect());
                Assert.Equal(id, client.ClientId);
                Assert.Equal("A=1", ExternalClientTests.Next(actions));
                var removed = new BlockingCollection<TopicStatus>();
                client.TopicStatusChanged += (s, e) => removed.Add(e.Message.Status);
                server.RemoveTopic("A");
                // Removing A reaches the client as a TopicRemoved status.
                Assert.Equal(TopicStatus.TopicRemoved, ExternalClientTests.Next(removed));
                client.Close();
                Assert.Equal(ServerConnectionState.ExplicitlyClosed, ExternalClientTests.Next(states));

                // A fresh client with a wrong password must get the credentials-rejected event.
                // The connected handler is attached as well, so a wrongful success would be queued
                // as connected and fail the assertion.
                var refused = ExternalClientTests.Client(StandIn.Details(server, scheme));
                refused.Credentials = new Credentials("u", "wrong");
                var outcome = new BlockingCollection<string>();
                refused.DiffusionServerCredentialsRejected += (s, e) => outcome.Add("rejected " + e.Credentials.UserName);
                refused.DiffusionServerConnected += (s, e) => outcome.Add("connected");
                refused.Connect();
                Assert.Equal("rejected u", ExternalClientTests.Next(outcome));
            }
        }

        [Theory]
        [InlineData("dpt")]
        [InlineData("http")]
        [InlineData("ws")]
        public void ConnectsWhenTheServersReplyArrivesInTwoParts(string scheme)
        {
            // SplitReplyMs makes the server send its connection reply in two parts, 100 ms apart.
            using (var server = StandIn.Start(s => s.SplitReplyMs = 100))
            {
                var client = ExternalClientTests.Client(StandIn.Details(server, scheme));
                ExternalClientTests.Connected(server, client, "A");
                client.Close();
            }
        }
    }
}
