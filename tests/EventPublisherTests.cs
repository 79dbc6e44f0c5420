/*
 * Runs one publisher session end to end, over plain TCP and over TLS. An ExternalClient subscribes
 * to Pub/A on a StandIn server. The connector then connects and sends a load and a delta that the
 * client must receive, receives the client's delta and command, and closes. PublisherListener
 * turns each callback into a text line, and the client's messages go into a second queue; both are
 * read in order with a five-second wait. The two tests share PublishAndReceiveCommands and differ
 * only in the connector type and the scheme.
 */
using System.Collections.Concurrent;
using System.Linq;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Connectors.EventPublisher;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionExternalClient;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>The event publisher connectors, plain and TLS, against the stand-in with an ExternalClient subscribed.</summary>
    public class EventPublisherTests
    {
        /// <summary>Each callback as text: "connected", "failed", "disconnected", or "Delta topic body" / "Command name topic body".</summary>
        private class PublisherListener : IEventPublisherListener
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public void ServerConnected(DiffusionEventPublisherConnector connector) { Events.Add("connected"); }
            public void ServerConnectionFailed(DiffusionEventPublisherConnector connector, ServerClosedEventArgs args) { Events.Add("failed"); }
            public void ServerDisconnected(DiffusionEventPublisherConnector connector, ServerClosedEventArgs args) { Events.Add("disconnected"); }
            public void MessageFromServer(DiffusionEventPublisherConnector connector, MessageImpl message)
            {
                var command = message as CommandMessage;
                // Every message the server sends in this test is a topic message, so the cast
                // holds; commands also carry their command name.
                var topicMessage = (TopicMessageImpl)message;
                Events.Add((command != null ? "Command " + command.Command : "Delta") + " " + topicMessage.TopicName + " " + topicMessage.AsString());
            }

            public string Next()
            {
                string text;
                Assert.True(Events.TryTake(out text, 5000), "no publisher callback");
                return text;
            }
        }

        private static string NextText(BlockingCollection<TopicMessageImpl> messages)
        {
            TopicMessageImpl message;
            Assert.True(messages.TryTake(out message, 5000), "no message at the client");
            return message.TopicName + " " + message.AsString();
        }

        /// <summary>
        /// A caller's whole use of a publisher: server details and listeners set, connect, a load and
        /// a delta that a subscribed client receives, the client's delta and command back, close.
        /// </summary>
        private static void PublishAndReceiveCommands(DiffusionEventPublisherConnector publisher, string scheme)
        {
            using (var server = StandIn.Start())
            {
                var received = new BlockingCollection<TopicMessageImpl>();
                var client = new ExternalClient(StandIn.Details(server));
                client.TopicMessageReceived += (sender, args) => received.Add(args.Message);
                client.Connect(new[] { "Pub/A" });
                // Waiting until the server records the subscription makes sure the publisher's
                // load is routed to the client.
                Assert.True(server.WaitFor(() => server.Connections.Any(c => c.Subscriptions.Contains("Pub/A"))));

                var listener = new PublisherListener();
                // The scheme picks dpt or dpts details for the same server. Listeners are added
                // before Connect so that the connected callback is heard.
                publisher.ServerDetails = StandIn.Details(server, scheme);
                publisher.Listeners.Add(listener);
                publisher.Connect(null, true);
                Assert.Equal("connected", listener.Next());

                ITopicMessage load = new TopicLoadMessage("Pub/A", 10);
                load.Put("first");
                publisher.Send(load);
                // The load and then the delta reach the client in that order, each with its body.
                Assert.Equal("Pub/A first", NextText(received));
                ITopicMessage delta = new DeltaMessage("Pub/A", 10);
                delta.Put("second");
                publisher.Send(delta);
                Assert.Equal("Pub/A second", NextText(received));

                var reply = client.CreateDeltaMessage("Pub/A");
                reply.Put("back");
                client.Send(reply);
                // A delta sent by the client on the publisher's topic reaches the publisher as a
                // Delta callback.
                Assert.Equal("Delta Pub/A back", listener.Next());
                var command = new CommandMessage("Pub/A", "Go", null, 10);
                command.Put("now");
                client.Send(command);
                Assert.Equal("Command Go Pub/A now", listener.Next());

                // After closing, the listener hears disconnected, IsConnected is false, and the
                // server drops the topic the publisher had created.
                publisher.Close(true, false);
                Assert.Equal("disconnected", listener.Next());
                Assert.False(publisher.IsConnected);
                Assert.True(server.WaitFor(() => !server.TopicNames.Contains("Pub/A")));
                client.Close();
            }
        }

        [Fact]
        public void PublisherPublishesToASubscribedClientReceivesItsCommandsAndCloses()
        {
            PublishAndReceiveCommands(new DiffusionEventPublisherConnector(ConnectionCapabilities.NO_CAPABILITIES), "dpt");
        }

        [Fact]
        public void SslPublisherDoesTheSameOverTls()
        {
            PublishAndReceiveCommands(new DiffusionEventPublisherSSLConnector(ConnectionCapabilities.NO_CAPABILITIES), "dpts");
        }
    }
}
