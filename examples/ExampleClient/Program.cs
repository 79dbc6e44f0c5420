/*
 * Connects a client to the server URL given as the only argument and waits for its connected
 * event. It then connects a publisher to the same host and port, sends three delta messages to the
 * topic, and has the client send its own delta, a ping and a fetch. Progress is signalled through
 * ManualResetEventSlim instances that the event handlers set, and each wait is bounded at five
 * seconds. Exit code 2 means wrong arguments, 1 means a connection did not come up in time, and 0
 * is returned after both sides close, even if the ping or fetch wait timed out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Connectors.EventPublisher;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionExternalClient;

namespace EvteNex.Example
{
    /// <summary>
    /// A client and a publisher on one server: the publisher publishes a few messages to a topic
    /// that the client subscribes to. Run it with the server's URL, e.g. dpt://127.0.0.1:8080.
    /// </summary>
    internal static class Program
    {
        private const string Topic = "Example/Prices";

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ExampleClient <server url>, e.g. dpt://127.0.0.1:8080");
                return 2;
            }
            var url = new Uri(args[0]);
            bool secure = url.Scheme == "dpts" || url.Scheme == "https" || url.Scheme == "wss";

            // The cast is needed to reach RemoteCertificateValidationCallback, and it throws
            // InvalidCastException if the factory returns another type.
            var details = (ServerDetailsImpl)ConnectionFactory.CreateServerDetails(args[0]);
            // The stand-in's certificate is self-signed: this example accepts it.
            details.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            var client = new ExternalClient(details);
            var connected = new ManualResetEventSlim();
            var pinged = new ManualResetEventSlim();
            var fetched = new ManualResetEventSlim();
            client.DiffusionServerConnected += (sender, e) =>
            {
                Console.WriteLine("Connected as {0} over {1}", client.ClientId, client.TransportType);
                connected.Set();
            };
            // This handler only logs, so connected stays unset, and Main waits the full five
            // seconds and returns 1.
            client.DiffusionServerConnectionAttemptFailed += (sender, e) => Console.WriteLine("Connection failed: {0}", e.ConnectionState.ServerState);
            client.TopicMessageReceived += (sender, e) =>
            {
                // Only fetch replies set fetched, so messages that arrive through the subscription
                // cannot release the wait for the fetch.
                Console.WriteLine("{0} {1}: {2}", e.Message.IsFetchReply ? "Fetched" : "Received", e.Message.TopicName, e.Message.AsString());
                if (e.Message.IsFetchReply)
                {
                    fetched.Set();
                }
            };
            client.PingResponseReceived += (sender, e) =>
            {
                Console.WriteLine("Ping answered");
                pinged.Set();
            };
            // All handlers are attached before Connect, so no event raised while connecting can go
            // unhandled.
            client.Connect(new[] { Topic });
            if (!connected.Wait(5000))
            {
                return 1;
            }

            // The publisher registers on the same server, on its binary protocol.
            var publisher = secure
                ? new DiffusionEventPublisherSSLConnector(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES)
                : new DiffusionEventPublisherConnector(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES);
            var publisherDetails = (ServerDetailsImpl)ConnectionFactory.CreateServerDetails((secure ? "dpts://" : "dpt://") + url.Host + ":" + url.Port);
            publisherDetails.RemoteCertificateValidationCallback = details.RemoteCertificateValidationCallback;
            var publisherListener = new PublisherListener();
            publisher.ServerDetails = publisherDetails;
            // The listener is set before Connect, so that ServerConnected reaches the object whose
            // Connected event Main waits on.
            publisher.Listeners = new List<IEventPublisherListener> { publisherListener };
            publisher.Connect(null, true);
            if (!publisherListener.Connected.Wait(5000))
            {
                return 1;
            }
            // Sends "price 101", "price 102" and "price 103", pausing 200 ms after each.
            for (int i = 1; i <= 3; i++)
            {
                ITopicMessage message = new DeltaMessage(Topic, 32);
                message.Put("price " + (100 + i));
                publisher.Send(message);
                Thread.Sleep(200);
            }

            var fromClient = client.CreateDeltaMessage(Topic);
            fromClient.Put("hello from the client");
            client.Send(fromClient);
            client.Ping();
            client.Fetch(Topic);
            // The results of both waits are ignored: a missing ping answer or fetch reply only
            // costs up to five seconds each and does not change the exit code.
            pinged.Wait(5000);
            fetched.Wait(5000);

            // The client closes before the publisher.
            client.Close();
            publisher.Close(true, false);
            Console.WriteLine("Closed");
            return 0;
        }

        /// <summary>
        /// Only ServerConnected signals Main. A failed publisher connection just prints, so Main
        /// then returns 1 after its five-second wait.
        /// </summary>
        private class PublisherListener : IEventPublisherListener
        {
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();

            public void ServerConnected(DiffusionEventPublisherConnector connector)
            {
                Console.WriteLine("Publisher connected");
                Connected.Set();
            }

            /// <summary>
            /// Does not set Connected, so Main's wait for the publisher runs out.
            /// </summary>
            public void ServerConnectionFailed(DiffusionEventPublisherConnector connector, ServerClosedEventArgs args)
            {
                Console.WriteLine("Publisher connection failed");
            }

            public void ServerDisconnected(DiffusionEventPublisherConnector connector, ServerClosedEventArgs args)
            {
            }

            public void MessageFromServer(DiffusionEventPublisherConnector connector, MessageImpl message)
            {
                Console.WriteLine("Publisher received: {0}", message);
            }
        }
    }
}
