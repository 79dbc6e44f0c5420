using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DiffusionServerStandIn;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionExternalClient;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>
    /// The ExternalClient jobs over TCP against the server stand-in: one test a job, then the
    /// branches they rest on (refusal, rejection, ack timeout, server close and abort, failover).
    /// </summary>
    public class ExternalClientTests
    {
        /// <summary>
        /// Default wait in milliseconds for Next and the event waits: when an expected callback
        /// never comes, the test fails after 10 s instead of blocking forever.
        /// </summary>
        private const int Wait = 10000;

        /// <summary>Records what the client reports through its listener interfaces and events.</summary>
        internal sealed class Recorder : IServerConnectionListener, ITopicListener, IServerAckListener, IServerPingResponseListener
        {
            /// <summary>
            /// Each call is recorded as one short string, so a test compares a single value, for
            /// example "connected " plus the client id, or "status A TopicRemoved". Entries are
            /// taken in the order the client made the calls.
            /// </summary>
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            /// <summary>
            /// Topic messages handed to HandleTopicMessage, kept apart from Calls so the two kinds
            /// of callback can be awaited independently.
            /// </summary>
            public readonly BlockingCollection<ITopicMessage> Messages = new BlockingCollection<ITopicMessage>();

            public void ServerConnected(IDiffusionClientConnector connector) { Calls.Add("connected " + connector.ClientId); }
            public void ServerConnectionAttemptFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args) { Calls.Add("failed"); }
            public void ServerTopicStatusChanged(IDiffusionClientConnector connector, string topicName, TopicStatus statusType) { Calls.Add("status " + topicName + " " + statusType); }
            public void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials) { Calls.Add("rejected " + credentials.UserName); }
            public void ServerDisconnected(IDiffusionClientConnector connector, ServerClosedEventArgs args) { Calls.Add("disconnected " + args.ConnectionState.ServerState); }
            public bool HandleTopicMessage(IMessageSource source, ITopicMessage message) { Messages.Add(message); return false; }
            public void MessageAcknowledged(ITopicMessage message) { Calls.Add("acked " + message.TopicName); }
            public void MessageNotAcknowledged(ITopicMessage message) { Calls.Add("not acked " + message.TopicName); }
            public void ServerPingResponse(string clientId, IServerPingMessage message) { Calls.Add("ping response " + clientId); }
        }

        /// <summary>
        /// TryTake blocks until an item is queued or timeoutMs runs out; on timeout the assert
        /// fails with "nothing came in time", so a missing callback is reported rather than
        /// returning a default value.
        /// </summary>
        internal static T Next<T>(BlockingCollection<T> items, int timeoutMs = Wait)
        {
            T item;
            Assert.True(items.TryTake(out item, timeoutMs), "nothing came in time");
            return item;
        }

        /// <summary>A topic message as topic=text.</summary>
        internal static string Text(ITopicMessage message)
        {
            // For topic "A" with body "one" this gives "A=one", letting a test check topic and
            // body in one assertion.
            return message.TopicName + "=" + message.AsString();
        }

        /// <summary>A client for the stand-in with a short connection timeout; its topic messages go to the queue.</summary>
        internal static ExternalClient Client(IServerDetails details, BlockingCollection<ITopicMessage> messages = null)
        {
            var client = new ExternalClient(details);
            // A 3000 ms connection timeout keeps failed connection attempts in these tests short.
            client.ConnectionDetails.ConnectionTimeout = 3000;
            if (messages != null)
            {
                // With no queue given, no handler is attached, so the caller has to observe
                // messages through listeners instead.
                client.TopicMessageReceived += (s, e) => messages.Add(e.Message);
            }
            return client;
        }

        /// <summary>Connects and waits until the stand-in has taken the client in.</summary>
        internal static void Connected(StandInServer server, ExternalClient client, params string[] topics)
        {
            // An empty params array means no topics were named, so the overload without topics is
            // called instead of passing an empty list.
            Connected(server, client, () => { if (topics.Length > 0) client.Connect(topics); else client.Connect(); });
        }

        internal static void Connected(StandInServer server, ExternalClient client, Action connect)
        {
            var connected = new ManualResetEventSlim();
            // The handler is attached before connect runs, so a connected event raised at once on
            // another thread is not missed, and it is detached afterwards so a later Connected
            // call in the same test waits on a fresh event.
            EventHandler<MessageEventArgs<TopicMessageImpl>> handler = (s, e) => connected.Set();
            client.DiffusionServerConnected += handler;
            connect();
            Assert.True(connected.Wait(Wait), "not connected");
            client.DiffusionServerConnected -= handler;
            Assert.True(server.WaitFor(() => server.Connections.Any(c => c.ClientId == client.ClientId)));
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port; stopping the listener leaves nothing on
        /// it, so a connection to that port is expected to be refused.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectsWithHostAndPortDetailsAndTellsHandlersAndListener()
        {
            using (var server = StandIn.Start())
            {
                var listener = new Recorder();
                var client = new ExternalClient(listener, new TcpServerDetailsImpl("127.0.0.1", server.Port("dpt")));
                // Before any connection the client reports transport "NONE" and a default
                // LastInteraction.
                Assert.Equal("NONE", client.TransportType);
                Assert.Equal(default(DateTime), client.LastInteraction);
                var connected = new ManualResetEventSlim();
                // Only the first of the four handlers is given; it sets the event, which the test
                // waits on instead of DiffusionServerConnected.
                client.Connect((s, e) => connected.Set(), null, null, null);

                Assert.True(connected.Wait(Wait));
                Assert.True(server.WaitFor(() => server.Connections.Count == 1));
                Assert.Equal("connected " + server.Connections.Single().ClientId, Next(listener.Calls));
                Assert.True(client.IsConnected);
                Assert.Equal(server.Connections.Single().ClientId, client.ClientId);
                Assert.Equal(4, client.ServerProtocolVersion);
                Assert.Equal("TCP", client.TransportType);
                client.Close();
            }
        }

        [Fact]
        public void RefusedConnectionIsReportedAsAFailedAttempt()
        {
            var listener = new Recorder();
            // Nothing listens on the port, so the attempt must end in the failure event and a
            // "failed" listener call, not a connection.
            var client = new ExternalClient(listener, new[] { "dpt://127.0.0.1:" + ClosedPort() });
            var failed = new ManualResetEventSlim();
            client.DiffusionServerConnectionAttemptFailed += (s, e) => failed.Set();
            client.Connect();

            Assert.True(failed.Wait(Wait));
            Assert.Equal("failed", Next(listener.Calls));
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ServerThatNeverAnswersFailsAfterTheConnectionTimeout()
        {
            // This listener is started but never accepts: the TCP handshake completes through the
            // backlog, yet no protocol reply ever comes, so only the connection timeout can end
            // the attempt.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var client = new ExternalClient(ConnectionFactory.CreateConnectionDetails("dpt://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port));
                // At 200 ms the timeout fires well within the 2500 ms the test waits for the
                // failed event.
                client.ConnectionDetails.ConnectionTimeout = 200;
                var failed = new ManualResetEventSlim();
                client.DiffusionServerConnectionAttemptFailed += (s, e) => failed.Set();
                client.Connect();

                Assert.True(failed.Wait(2500));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void CascadingTriesTheNextServerAndReportsAnExhaustedSequence()
        {
            using (var server = StandIn.Start())
            {
                var details = ConnectionFactory.CreateConnectionDetails("dpt://127.0.0.1:" + ClosedPort(), server.Url("dpt"));
                details.Cascading = true;
                var client = new ExternalClient(details);
                var acquired = new BlockingCollection<int>();
                client.ConnectionDetailsAcquired += (s, e) => acquired.Add(e.ServerDetails.Port);
                Connected(server, client);

                Assert.Equal(new[] { details.ServerDetails[0].Port, server.Port("dpt") }, new[] { Next(acquired), Next(acquired) });
                client.Close();
            }

            // Both entries are closed ports, so after both fail the client has no server left and
            // raises ConnectionSequenceExhausted.
            var none = ConnectionFactory.CreateConnectionDetails("dpt://127.0.0.1:" + ClosedPort(), "dpt://127.0.0.1:" + ClosedPort());
            none.Cascading = true;
            var lost = new ExternalClient(none);
            var exhausted = new ManualResetEventSlim();
            lost.ConnectionSequenceExhausted += (s, e) => exhausted.Set();
            lost.Connect();
            Assert.True(exhausted.Wait(Wait));
        }

        [Fact]
        public void AutoFailoverMovesToTheNextServerWhenTheFirstAborts()
        {
            using (var first = StandIn.Start())
            using (var second = StandIn.Start())
            {
                // The state is published on the second server before the client exists, so the
                // first message the client can get on topic A is the second server's load; the
                // first server never publishes A.
                second.Publish("A", "from second");
                var details = ConnectionFactory.CreateConnectionDetails(first.Url("dpt"), second.Url("dpt"));
                details.AutoFailover = true;
                var client = new ExternalClient(details);
                var messages = new BlockingCollection<ITopicMessage>();
                client.TopicMessageReceived += (s, e) => messages.Add(e.Message);
                Connected(first, client, "A");

                // Dropping every connection on the first server triggers AutoFailover; the
                // assertions then expect "A=from second" and the second server as the active one.
                first.AbortClients();

                Assert.Equal("A=from second", Text(Next(messages)));
                Assert.Equal(second.Port("dpt"), client.ActiveServerDetails.Port);
                client.Close();
            }
        }

        [Fact]
        public void SubscriptionsReceiveLoadsAndDeltasWithAliasesAndFragmentsResolved()
        {
            // FragmentSize 8 is below the 30-character body published at 608, so that delta is the
            // one expected to arrive split and rejoined, while "one" fits in a single message.
            using (var server = StandIn.Start(s => s.FragmentSize = 8))
            {
                server.Publish("A", "one");
                var messages = new BlockingCollection<ITopicMessage>();
                var client = Client(StandIn.Details(server), messages);
                Connected(server, client);

                client.Subscribe("A");
                // Subscribing to a topic that already has state delivers that state first, marked
                // as a topic load.
                var load = Next(messages);
                Assert.True(load.IsTopicLoad);
                Assert.Equal("A=one", Text(load));

                server.Publish("A", "a body longer than eight bytes", "h");
                var delta = Next(messages);
                Assert.True(delta.IsDelta);
                Assert.Equal("A=a body longer than eight bytes", Text(delta));

                client.Unsubscribe("A");
                client.Subscribe(new TopicSet("B"));
                server.WaitForMessage(m => m.Type == MessageType.Subscribe && m.Topic == "B");
                server.Publish("A", "not wanted");
                server.Publish("B", "two");
                Assert.Equal("B=two", Text(Next(messages)));
                client.Close();
            }
        }

        [Fact]
        public void ListenersAddedBeforeConnectAreHandedOnAndCanBeRemoved()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                var forA = new Recorder();
                var global = new Recorder();
                var actions = new BlockingCollection<string>();
                // All three listeners are added before Connect; the assertions check the client
                // hands them on to the connection it makes.
                client.AddTopicListener(forA, "A");
                client.AddGlobalTopicListener(global);
                client.AddTopicListener(m => actions.Add(Text(m)), new TopicSet("B"), new Regex("^[AB]$"));
                Connected(server, client, "A", "B");

                server.Publish("A", "1");
                server.Publish("B", "2");

                Assert.Equal("A=1", Text(Next(forA.Messages)));
                Assert.Equal("A=1", Text(Next(global.Messages)));
                Assert.Equal("B=2", Next(actions));
                client.RemoveTopicListener(forA);
                server.Publish("A", "3");
                server.Publish("B", "4");
                Assert.Equal("B=4", Next(actions));
                // B=4 was published after A=3 and has already been taken, so A=3 has been handled
                // by now; an empty queue shows the removed listener got nothing.
                Assert.Empty(forA.Messages);

                client.Close();
                // Reconnecting the same client again hands on the listeners still registered, and
                // the removed one stays removed.
                Connected(server, client, "A", "B");
                server.Publish("A", "5");
                server.Publish("B", "6");
                // The resubscription to B first delivers B's current state, 4, as a load, and only
                // then the new value 6.
                Assert.Equal("B=4", Next(actions));
                Assert.Equal("B=6", Next(actions));
                Assert.Empty(forA.Messages);
                client.Close();
            }
        }

        [Fact]
        public void MessagesBuiltOfflineOrOnlineAreSentToTheServer()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                // The message is built while the client is offline and sent only after connecting,
                // checking that offline construction survives into the send.
                var delta = client.CreateDeltaMessage("A");
                delta.SetHeaders("h1");
                delta.PutFields("f1", "f2");
                delta.PutRecord("r1");
                Connected(server, client);

                client.Send(delta);
                var load = client.CreateLoadMessage("B");
                load.Put("loaded");
                // BeginWrite and EndWrite surround the Send; the assertion at 685 only checks that
                // the load still arrives.
                client.BeginWrite();
                client.Send(load);
                client.EndWrite();
                var raw = client.CreateDeltaMessage("C");
                raw.Put("raw");
                client.SendBytes(((MessageImpl)raw).GetBufferForWriting(null).Bytes);

                var a = server.WaitForMessage(m => m.Topic == "A");
                Assert.Equal(new[] { "A", "h1" }, a.Headers);
                Assert.Equal("f1\u0002f2\u0001r1", a.BodyText);
                Assert.Equal("loaded", server.WaitForMessage(m => m.Topic == "B").BodyText);
                Assert.Equal("raw", server.WaitForMessage(m => m.Topic == "C").BodyText);
                client.Close();
            }
        }

        [Fact]
        public void AcknowledgedMessageIsReportedToEventAndAckListener()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                client.AckTimeout = 3000;
                var listener = new Recorder();
                client.AckListener = listener;
                var acked = new ManualResetEventSlim();
                client.MessageAcknowledged += (s, e) => acked.Set();
                Connected(server, client);

                var message = client.CreateDeltaMessage("A");
                message.AckRequired = true;
                message.Put("x");
                client.Send(message);

                Assert.True(acked.Wait(Wait));
                Assert.Equal("acked A", Next(listener.Calls));
                client.Close();
            }
        }

        [Fact]
        public void MessageNotAcknowledgedInTimeIsReported()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                client.AckTimeout = 100;
                var listener = new Recorder();
                client.AckListener = listener;
                var notAcked = new ManualResetEventSlim();
                client.MessageNotAcknowledged += (s, e) => notAcked.Set();
                // The stand-in answers the ack only after the client has given up waiting.
                server.MessageReceived += m => { if (m.Topic == "A") notAcked.Wait(Wait); };
                Connected(server, client);

                var message = client.CreateDeltaMessage("A");
                message.AckRequired = true;
                message.Put("x");
                client.Send(message);

                Assert.True(notAcked.Wait(Wait));
                Assert.Equal("not acked A", Next(listener.Calls));
                // The timed-out ack has left the manager, so closing the manager down succeeds.
                ServerAckManager.CloseDown();
                client.Close();
            }
        }

        [Fact]
        public void ServerMessagesRequiringAckAreAcknowledgedByHandOrAutomatically()
        {
            using (var server = StandIn.Start())
            {
                var messages = new BlockingCollection<ITopicMessage>();
                var client = Client(StandIn.Details(server), messages);
                // The second client acknowledges by itself; the first must call Acknowledge, so
                // one publish tests both ways.
                var auto = Client(StandIn.Details(server));
                auto.IsAutoAcknowledging = true;
                Connected(server, client, "A");
                Connected(server, auto, "A");

                server.Publish("A", Encoding.UTF8.GetBytes("x"), ackRequired: true);

                var message = Next(messages);
                Assert.True(message.IsAckPending);
                Assert.True(server.WaitFor(() => server.Acks.Any(a => a.ClientId == auto.ClientId)));
                Assert.True(client.Acknowledge(message));
                Assert.True(server.WaitFor(() => server.Acks.Any(a => a.ClientId == client.ClientId && a.Topic == "A")));
                client.Close();
                auto.Close();
            }
        }

        [Fact]
        public void PingsAreAnsweredBothWays()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                var listener = new Recorder();
                client.PingListener = listener;
                var response = new ManualResetEventSlim();
                var serverPing = new ManualResetEventSlim();
                client.PingResponseReceived += (s, e) => response.Set();
                client.ServerPingReceived += (s, e) => serverPing.Set();
                Connected(server, client);

                client.Ping();
                server.PingClients();

                Assert.True(response.Wait(Wait));
                Assert.Equal("ping response " + client.ClientId, Next(listener.Calls));
                Assert.True(serverPing.Wait(Wait));
                Assert.True(server.WaitFor(() => server.PingEchoes.Any(p => p.ClientId == client.ClientId)));
                client.Close();
            }
        }

        [Fact]
        public void FetchReturnsTheTopicState()
        {
            using (var server = StandIn.Start())
            {
                server.Publish("A", "state");
                var messages = new BlockingCollection<ITopicMessage>();
                var client = Client(StandIn.Details(server), messages);
                Connected(server, client);

                // The extra argument goes out with the fetch and comes back as the reply's only
                // header.
                client.Fetch("A", "extra");

                var reply = Next(messages);
                Assert.True(reply.IsFetchReply);
                Assert.Equal("A=state", Text(reply));
                Assert.Equal(new[] { "extra" }, reply.GetHeaders());
                // A malformed topic name throws at the call itself instead of being sent.
                Assert.Throws<DiffusionAPIException>(() => client.Fetch("c/["));
                client.Close();
            }
        }

        [Fact]
        public void CredentialsAreSentAtConnectAndWhenChanged()
        {
            using (var server = StandIn.Start(s => { s.Users["u1"] = "p1"; s.Users["u2"] = "p2"; }))
            {
                var client = Client(StandIn.Details(server));
                client.Credentials = new Credentials("u1", "p1");
                Connected(server, client);
                Assert.Equal("u1", server.Connections.Single().User);

                client.Credentials = new Credentials("u2", "p2");

                Assert.True(server.WaitFor(() => server.Connections.Single().User == "u2"));
                client.Close();
            }
        }

        [Fact]
        public void RejectedCredentialsAreReportedAtConnectAndWhileConnected()
        {
            using (var server = StandIn.Start(s => s.Users["u"] = "p"))
            {
                var listener = new Recorder();
                var refused = new ExternalClient(listener, StandIn.Details(server));
                refused.Credentials = new Credentials("u", "wrong");
                var rejected = new BlockingCollection<string>();
                refused.DiffusionServerCredentialsRejected += (s, e) => rejected.Add(e.Credentials.Password);
                refused.Connect();
                Assert.Equal("wrong", Next(rejected));
                // The rejection is recorded alongside another connection call, and their order is
                // not fixed, so the test looks for it among the next two calls.
                Assert.Contains("rejected u", new[] { Next(listener.Calls), Next(listener.Calls) });

                var client = Client(StandIn.Details(server));
                client.Credentials = new Credentials("u", "p");
                var rejectedLive = new BlockingCollection<string>();
                client.CredentialsRejectedReceived += (s, e) => rejectedLive.Add(e.Message.Credentials.UserName);
                Connected(server, client);
                // x is not in the Users table, so the change is rejected while the connection
                // stays open, and the rejected user name reaches CredentialsRejectedReceived.
                client.Credentials = new Credentials("x", "y");
                Assert.Equal("x", Next(rejectedLive));
                client.Close();
            }
        }

        [Fact]
        public void RemovedTopicIsReportedToEventAndListener()
        {
            using (var server = StandIn.Start())
            {
                server.Publish("A", "1");
                var listener = new Recorder();
                var client = new ExternalClient(listener, StandIn.Details(server));
                var removed = new BlockingCollection<string>();
                client.TopicStatusChanged += (s, e) => removed.Add(e.Message.TopicName + " " + e.Message.Status);
                var messages = new BlockingCollection<ITopicMessage>();
                client.TopicMessageReceived += (s, e) => messages.Add(e.Message);
                Connected(server, client, "A");
                // Taking the topic load first confirms the subscription is active before the topic
                // is removed.
                Next(messages);

                server.RemoveTopic("A");

                Assert.Equal("A TopicRemoved", Next(removed));
                Assert.Contains("status A TopicRemoved", new[] { Next(listener.Calls), Next(listener.Calls) });
                client.Close();
            }
        }

        [Fact]
        public void ReconnectAfterAFailedFailoverRestoresTheClientIdSubscriptionsAndListeners()
        {
            using (var server = StandIn.Start())
            {
                var client = Client(StandIn.Details(server));
                // AutoFailover is on but the details list only this server, so the abort leaves
                // nowhere to fail over to.
                client.ConnectionDetails.AutoFailover = true;
                var listener = new Recorder();
                client.AddTopicListener(listener, "A");
                Connected(server, client, "A");
                string id = client.ClientId;

                // With no other server to fail over to, the client is left without a transport.
                server.AbortClients();
                // Polls until the client shows "Not connected" as its id and connector index -1,
                // its state with no transport, before reconnecting.
                Assert.True(SpinWait.SpinUntil(() => client.ClientId == "Not connected" && client.ConnectionService.ServerDetailsList.ConnectorIndex == -1, Wait));
                // Reconnect is passed as the connect action, so the same two-sided wait applies as
                // for Connect.
                Connected(server, client, () => client.Reconnect());

                // The reconnected client keeps its earlier id, and the topic listener registered
                // before the first connect still receives A.
                Assert.Equal(id, client.ClientId);
                server.Publish("A", "after");
                Assert.Equal("A=after", Text(Next(listener.Messages)));
                client.Close();
            }
        }

        [Fact]
        public void CloseAndTheServersCloseOrAbortAreReportedAsDisconnections()
        {
            using (var server = StandIn.Start())
            {
                var states = new BlockingCollection<ServerConnectionState>();
                var clients = Enumerable.Range(0, 3).Select(i => Client(StandIn.Details(server))).ToList();
                foreach (var c in clients)
                {
                    c.DiffusionServerDisconnected += (s, e) => states.Add(e.ConnectionState.ServerState.Value);
                    Connected(server, c);
                }

                clients[0].Close();
                Assert.Equal(ServerConnectionState.ExplicitlyClosed, Next(states));
                Assert.True(server.WaitFor(() => server.Connections.Count == 2));
                var stopped = new ManualResetEventSlim();
                clients[1].ConnectionServiceStopped += (s, e) => stopped.Set();
                // Setting StopConnectionService before the server closes makes the second client's
                // connection service stop after the close and raise ConnectionServiceStopped.
                clients[1].ConnectionService.StopConnectionService = true;
                server.CloseClients();
                Assert.Equal(ServerConnectionState.Closed, Next(states));
                Assert.Equal(ServerConnectionState.Closed, Next(states));
                Assert.False(clients[1].IsConnected);
                Assert.True(stopped.Wait(Wait));

                var aborted = Client(StandIn.Details(server));
                aborted.DiffusionServerDisconnected += (s, e) => states.Add(e.ConnectionState.ServerState.Value);
                Connected(server, aborted);
                // An abort, unlike the close above, is expected to be reported as Aborted.
                server.AbortClients();
                Assert.Equal(ServerConnectionState.Aborted, Next(states));
            }
        }

        [Fact]
        public void EncodedBodiesAreDecodedBothWays()
        {
            using (var server = StandIn.Start())
            {
                var messages = new BlockingCollection<ITopicMessage>();
                var client = Client(StandIn.Details(server), messages);
                Connected(server, client, "In");

                foreach (byte encoding in new byte[] { 1, 2, 3 })
                {
                    var message = client.CreateDeltaMessage("Out" + encoding);
                    message.Put("body " + encoding + new string('z', 100));
                    message.SetEncoding(encoding);
                    client.Send(message);
                    server.Publish("In", Encoding.UTF8.GetBytes("in " + encoding), encodingRequest: encoding);

                    var received = server.WaitForMessage(m => m.Topic == "Out" + encoding);
                    Assert.Equal(0x10 | encoding, received.Encoding);
                    Assert.Equal("body " + encoding + new string('z', 100), received.BodyText);
                    Assert.Equal("In=in " + encoding, Text(Next(messages)));
                }
                client.Close();
            }
        }
    }
}
