/*
 * Tests for the timed sending service, the ping service and the connection helper. Most tests
 * connect an ExternalClient to a server from StandIn.Start and then inspect server.Received, whose
 * entries give type name, topic, body text and arrival time. The other tests use RecordingSender,
 * which needs no server. Timing is checked with slack, such as 80 ms for a 100 ms period, and
 * waits poll with a 5 second limit so that a failure shows as a false result rather than a hang.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DiffusionServerStandIn;
using EvteNex.DiffusionCore.Connection.Services;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Services;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionExternalClient;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>Services a caller creates and wires to an ExternalClient: timed sending, heartbeat
    /// pings and reconnection.</summary>
    public class ServiceTests
    {
        /// <summary>Records the topics of what it is asked to send; "bad" throws as the API does.</summary>
        private sealed class RecordingSender : ITimedMessageSender
        {
            /// <summary>
            /// Writes to Sent take a lock because the service sends from its own timer thread while
            /// the test reads Count.
            /// </summary>
            public readonly List<string> Sent = new List<string>();
            public void ApiDoSendMessage(ITopicMessage message)
            {
                // Throwing for "bad" lets a test check that one failed send does not stop the
                // queue.
                if (message.TopicName == "bad")
                {
                    throw new Exceptions.DiffusionAPIException("refused");
                }
                lock (Sent) Sent.Add(message.TopicName);
            }
            public void ApiSendFetchMessage(FetchMessage message) { }
            public int Count { get { lock (Sent) return Sent.Count; } }
        }

        private static bool Wait(Func<bool> condition, int timeoutMs = 5000)
        {
            // SpinUntil returns false on timeout, so the caller's assertion fails instead of
            // blocking.
            return SpinWait.SpinUntil(condition, timeoutMs);
        }

        private static ExternalClient Connected(StandInServer server, params string[] topics)
        {
            var client = new ExternalClient(StandIn.Details(server));
            var connected = new ManualResetEventSlim();
            // The handler is attached before Connect so that the connection event cannot be
            // missed.
            client.DiffusionServerConnected += (s, e) => connected.Set();
            client.Connect(topics);
            Assert.True(connected.Wait(5000), "not connected");
            return client;
        }

        private static ITopicMessage Delta(string topic)
        {
            return new DeltaMessage(topic, 100, null, true);
        }

        private static int Pings(StandInServer server)
        {
            return server.Received.Count(r => r.TypeName == "PingServer");
        }

        [Fact]
        public void TimedServiceSendsOneQueuedMessagePerPeriodThroughTheClientAndStopsWhenTheQueueIsEmpty()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server);
                var service = new TimedMessageSendingService(client);
                var first = client.CreateDeltaMessage("A");
                first.Put("one");
                service.EnqueueMessage(first);
                service.EnqueueMessage(new FetchMessage(new TopicSet("B"), new List<string>()));
                // The start time is taken before Start so the first send can be checked against a
                // full period.
                var started = DateTime.UtcNow;
                service.Start(100);

                // The fetch was queued second, so once it arrives both messages have been sent.
                Assert.True(server.WaitFor(() => server.Received.Count(r => r.TypeName == "Fetch") == 1));
                var sent = server.Received.Where(r => r.TypeName == "Delta" || r.TypeName == "Fetch").ToList();
                Assert.Equal(new[] { "A", "B" }, sent.Select(r => r.Topic));
                Assert.Equal("one", sent[0].BodyText);
                // One a period: the first a period after Start, the second a period later.
                Assert.True(sent[0].Time - started >= TimeSpan.FromMilliseconds(80), "first too early");
                // 80 ms rather than 100 leaves room for timer imprecision.
                Assert.True(sent[1].Time - sent[0].Time >= TimeSpan.FromMilliseconds(80), "second too early");
                // The service stops itself once the queue is empty.
                Assert.True(Wait(() => !service.IsRunning));
                client.Close();
            }
        }

        [Fact]
        public void TimedServiceStartedAgainAfterStopRunsWithoutTheDiscardedMessages()
        {
            var sender = new RecordingSender();
            var service = new TimedMessageSendingService(sender);
            service.EnqueueMessage(Delta("discarded"));
            service.Start(5000);
            // Stopping before the first 5 second tick discards the queued message.
            service.Stop();

            // Nothing is queued now: the first tick finds the queue empty and stops the service.
            service.Start(10);
            Assert.True(Wait(() => !service.IsRunning));

            // This send throws, and the service moves on to "A".
            service.EnqueueMessage(Delta("bad"));
            service.EnqueueMessage(Delta("A"));
            service.Start(10);
            Assert.True(Wait(() => !service.IsRunning));
            // The service has stopped by now, so reading Sent without the lock is fine.
            Assert.Equal(new[] { "A" }, sender.Sent);
        }

        [Fact]
        public void TimedServiceStartedTwiceIsEndedByOneStop()
        {
            var sender = new RecordingSender();
            var service = new TimedMessageSendingService(sender);
            for (int i = 0; i < 50; i++)
            {
                service.EnqueueMessage(Delta("A"));
            }
            service.Start(10);
            // A second Start must not leave a second timer running after Stop.
            service.Start(10);
            Assert.True(Wait(() => sender.Count > 0));
            service.Stop();
            int sent = sender.Count;

            service.EnqueueMessage(Delta("after"));
            // After 100 ms, or ten periods, no further send may have happened.
            Thread.Sleep(100);
            Assert.Equal(sent, sender.Count);
        }

        [Fact]
        public void PingServicePingsTheServerOnItsFrequencyAndAutoStopEndsItWhenTheConnectionCloses()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server);
                // With AutoStop, the service ends when the connection closes, which it learns
                // through the listener registration that follows.
                var service = new DiffusionPingService(client, client) { Frequency = 30, Count = 1000, AutoStop = true };
                int pings = 0;
                service.OnPing += (s, e) => Interlocked.Increment(ref pings);
                client.AddServerConnectionListener(service);
                var stopped = new ManualResetEventSlim();
                service.Stopped += (s, e) => stopped.Set();
                var started = DateTime.UtcNow;
                service.Start();

                // The first ping goes at once and the third two periods later.
                Assert.True(server.WaitFor(() => Pings(server) >= 3));
                // At a 30 ms frequency, the third ping comes about 60 ms after the first; 50 ms
                // allows slack.
                Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(50), "pinged too fast");
                client.Close();
                Assert.True(stopped.Wait(5000), "not stopped");
                Assert.False(service.SendingMessages);
                int calls = pings;
                // Sixty ms spans two periods, and no ping may come in that time.
                Thread.Sleep(60);
                Assert.Equal(calls, pings);
            }
        }

        [Fact]
        public void PingServiceStopsItselfAfterCountPings()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server);
                var service = new DiffusionPingService(client, client) { Frequency = 10, Count = 3 };
                var stopped = new ManualResetEventSlim();
                service.Stopped += (s, e) => stopped.Set();
                service.Start();

                Assert.True(stopped.Wait(5000), "not stopped");
                // Exactly three pings reach the server, matching Count.
                Assert.True(server.WaitFor(() => Pings(server) == 3));
                client.Close();
            }
        }

        [Fact]
        public void PingServicePausesWhileTheServerSendsTopicMessages()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server, "A");
                // The 60 second inactivity period is longer than the test, so once a topic message
                // arrives no further pings are expected.
                var service = new DiffusionPingService(client, client) { Frequency = 100, Count = 1000, InactivityPeriod = 60000 };
                int pings = 0;
                service.OnPing += (s, e) => Interlocked.Increment(ref pings);
                // Added after the service's own global listener, so it hears a message only once
                // the service has paused for it.
                var after = new ExternalClientTests.Recorder();
                client.AddGlobalTopicListener(after);
                service.Start();
                Assert.True(Wait(() => pings >= 2));

                server.Publish("A", "news");
                Assert.Equal("A=news", ExternalClientTests.Text(ExternalClientTests.Next(after.Messages)));
                int calls = pings;
                // Five periods at 100 ms.
                Thread.Sleep(500);
                // Only a tick already under way when the message came may still ping.
                Assert.True(pings <= calls + 1, "pinged while the server was sending");
                service.Stop();
                client.Close();
            }
        }

        [Fact]
        public void PingServiceKeepsPingingWhenItsFrequencyIsLongerThanTheInactivityPeriod()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server);
                // The frequency is longer than the inactivity period, yet pinging must continue
                // past the first ping.
                var service = new DiffusionPingService(client, client) { Frequency = 1500, Count = 1000, InactivityPeriod = 200 };
                service.Start();

                Assert.True(server.WaitFor(() => Pings(server) >= 2), "only the first ping went");
                service.Stop();
                client.Close();
            }
        }

        [Fact]
        public void ConnectionHelperReconnectsAfterTheServerDropsTheClientButNotAfterTheCallersClose()
        {
            using (var server = StandIn.Start())
            {
                var client = Connected(server);
                // The helper raises OnConnect for each reconnect attempt; the handler below does
                // the reconnecting.
                var helper = new DiffusionConnectionHelper(client.ConnectionService) { ReconnectInterval = 20, ReconnectAttempts = 3 };
                int attempts = 0;
                helper.OnConnect += (s, e) => { Interlocked.Increment(ref attempts); client.Reconnect(); };
                helper.Enabled = true;
                Assert.True(server.WaitFor(() => server.Connections.Count == 1));

                // The server drops the client, which starts the helper.
                server.AbortClients();
                // One attempt succeeds, and the helper stops running once connected again.
                Assert.True(Wait(() => attempts == 1 && client.IsConnected && !helper.IsRunning), "not reconnected");
                // The new connection replaces the dropped one on the server.
                Assert.True(server.WaitFor(() => server.Connections.Count == 1));

                client.Close();
                Thread.Sleep(100);
                // Closing by the caller starts no further attempt.
                Assert.Equal(1, attempts);
                Assert.False(client.IsConnected);
            }
        }

        [Fact]
        public void ConnectionHelperCompletesAfterItsAttemptsWhenTheServerIsGone()
        {
            // There is no using block here because the test stops the server itself.
            var server = StandIn.Start();
            var client = Connected(server);
            var helper = new DiffusionConnectionHelper(client.ConnectionService) { ReconnectInterval = 20, ReconnectAttempts = 2 };
            int attempts = 0;
            helper.OnConnect += (s, e) => { Interlocked.Increment(ref attempts); client.Reconnect(); };
            var completed = new ManualResetEventSlim();
            helper.Completed += (s, e) => completed.Set();
            helper.Enabled = true;

            server.Stop();
            // Every attempt fails once the server is stopped, and after the second one the helper
            // raises Completed.
            Assert.True(completed.Wait(5000), "not completed");
            Assert.Equal(2, attempts);
            Assert.True(Wait(() => !helper.IsRunning));
        }
    }
}
