/*
 * Drives service, paged and topic-notify topics end to end. Each test starts a StandIn server with
 * one such topic configured, uses Connect to get that topic's CommandLoadMessage, and builds the
 * matching handler from that load. The listener classes turn each callback into an item or a short
 * text line in a BlockingCollection, which tests read in arrival order with a five-second wait.
 * Each assertion therefore also fixes the order in which the server's notifications must arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiffusionServerStandIn;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionExternalClient;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>Service, paged and topic-notify topics through ExternalClient over dpt against the stand-in.</summary>
    public class CommandTopicTests
    {
        /// <summary>Connects a client subscribed to the topic and returns it with the CommandLoad it was sent.</summary>
        private static ExternalClient Connect(StandInServer server, string topic, out TopicMessageImpl load)
        {
            // Filled from the client's event handler and drained below, so the wait blocks until a
            // load arrives or the time runs out.
            var loads = new BlockingCollection<TopicMessageImpl>();
            var client = new ExternalClient(StandIn.Details(server));
            // Only command loads are kept. The handler is attached before Connect so that a load
            // sent as soon as the client subscribes is not missed.
            client.TopicMessageReceived += (sender, args) => { if (args.Message is CommandLoadMessage) loads.Add(args.Message); };
            client.Connect(new[] { topic });
            // The load is what the Create...TopicHandler methods take; after 5000 ms without one
            // the test fails with the topic's name.
            Assert.True(loads.TryTake(out load, 5000), "no CommandLoad for " + topic);
            return client;
        }

        /// <summary>
        /// Records both kinds of service callback, so a test can wait for one kind and then check
        /// that the other kind never came.
        /// </summary>
        private class ServiceListener : IServiceTopicListener
        {
            public readonly BlockingCollection<IServiceTopicResponse> Responses = new BlockingCollection<IServiceTopicResponse>();
            public readonly BlockingCollection<IServiceTopicError> Errors = new BlockingCollection<IServiceTopicError>();
            public void ServiceResponse(IServiceTopicResponse response) { Responses.Add(response); }
            public void ServiceError(IServiceTopicError error) { Errors.Add(error); }
        }

        [Fact]
        public void ServiceRequestGetsItsResponse()
        {
            // The server offers Svc and serves only the request type Echo, which it answers with
            // the request's own body and headers, as the assertions below require.
            using (var server = StandIn.Start(s => s.ServiceTopics.Add(new ServiceTopicSettings { Name = "Svc", RequestTypes = { "Echo" } })))
            {
                TopicMessageImpl load;
                var client = Connect(server, "Svc", out load);
                var listener = new ServiceListener();
                var handler = client.CreateServiceTopicHandler(load, listener);
                var data = client.CreateDeltaMessage("Svc");
                data.SetHeaders("h1");
                data.Put("ping");

                // The id returned here is the one the response must carry, which is how a caller
                // pairs responses with requests.
                string id = handler.Request("Echo", data);

                IServiceTopicResponse response;
                Assert.True(listener.Responses.TryTake(out response, 5000));
                Assert.Equal("SV", handler.ServiceType);
                Assert.Equal(id, response.RequestId);
                Assert.Equal("Echo", response.ResponseType);
                Assert.Equal("ping", response.ResponseMessage.AsString());
                Assert.Equal(new[] { "h1" }, response.ResponseMessage.GetHeaders());
                client.Close();
            }
        }

        [Fact]
        public void ServiceRequestOfATypeNotServedGetsAnError()
        {
            using (var server = StandIn.Start(s => s.ServiceTopics.Add(new ServiceTopicSettings { Name = "Svc", RequestTypes = { "Echo" } })))
            {
                TopicMessageImpl load;
                var client = Connect(server, "Svc", out load);
                var listener = new ServiceListener();
                var handler = client.CreateServiceTopicHandler(load, listener);

                // Sends a type the topic does not serve, with no data at all; the server must
                // answer with an error and not with a response.
                string id = handler.Request("Other", null);

                IServiceTopicError error;
                Assert.True(listener.Errors.TryTake(out error, 5000));
                Assert.Equal(id, error.RequestId);
                // The error code is Invalid and the error text names the refused type, while
                // Responses stays empty.
                Assert.Equal(ServiceErrorType.Invalid, error.ErrorType.Code);
                Assert.Contains("Other", error.ErrorMessage);
                Assert.Empty(listener.Responses);
                client.Close();
            }
        }

        /// <summary>Each callback as text: "P 2/3/5 c,d", "A …", "U 1/3/5 @1 x", "S 2/3/6".</summary>
        private class PagedListener : IPagedTopicListener
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            /// <summary>
            /// Formats the status as current page/last page/total lines. For example, five lines in
            /// pages of two make three pages, so page 2 reads 2/3/5.
            /// </summary>
            private static string Text(IPageStatus status) { return status.GetCurrentPage() + "/" + status.GetLastPage() + "/" + status.GetTotalNumberOfLines(); }
            public void Page(IPageStatus status, ILines lines) { Events.Add("P " + Text(status) + " " + string.Join(",", lines.Lines)); }
            public void Add(IPageStatus status, ILines lines) { Events.Add("A " + Text(status) + " " + string.Join(",", lines.Lines)); }
            /// <summary>
            /// For an update, index is the line's position within the current page, not within the
            /// whole topic.
            /// </summary>
            public void Update(IPageStatus status, int index, ILines line) { Events.Add("U " + Text(status) + " @" + index + " " + string.Join(",", line.Lines)); }
            public void StatusChanged(IPageStatus status) { Events.Add("S " + Text(status)); }

            public string Next()
            {
                string text;
                Assert.True(Events.TryTake(out text, 5000), "no paged notification");
                return text;
            }
        }

        /// <summary>
        /// Runs a test with a client connected to the paged topic "Pages", which holds the given
        /// lines, and a handler for it.
        /// </summary>
        private static void WithPagedTopic(string[] lines, Action<StandInServer, PagedListener, IPagedTopicHandler> test)
        {
            // The paged topic is served from a file with one topic line per file line; the finally
            // block deletes the file even when the test fails.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            try
            {
                using (var server = StandIn.Start(s => s.PagedTopics.Add(new PagedTopicSettings { Name = "Pages", File = file })))
                {
                    TopicMessageImpl load;
                    var client = Connect(server, "Pages", out load);
                    var listener = new PagedListener();
                    // The handler is made before the test body runs, so no page is open until the
                    // test calls Open.
                    test(server, listener, client.CreatePagedTopicHandler(load, listener));
                    client.Close();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PagedTopicOpensPagesThroughGetsStatusAndLineUpdatesAndCloses()
        {
            WithPagedTopic(new[] { "a", "b", "c", "d", "e" }, (server, listener, handler) =>
            {
                // Open(2, 1) opens page 1 with two lines per page, which shows a,b out of five
                // lines in three pages.
                handler.Open(2, 1);
                Assert.Equal("P 1/3/5 a,b", listener.Next());
                handler.Page(new PageOption(PageOption.Next));
                Assert.Equal("P 2/3/5 c,d", listener.Next());
                // Last, for five lines in pages of two, is page 3, which holds only e.
                handler.Page(new PageOption(PageOption.Last));
                Assert.Equal("P 3/3/5 e", listener.Next());
                handler.Page(new PageOption(PageOption.Prior));
                Assert.Equal("P 2/3/5 c,d", listener.Next());
                handler.Page(new PageOption(PageOption.First));
                Assert.Equal("P 1/3/5 a,b", listener.Next());
                // A page can also be asked for by number.
                handler.Page(2);
                Assert.Equal("P 2/3/5 c,d", listener.Next());

                server.UpdatePagedLine("Pages", 3, "D");
                Assert.Equal("U 2/3/5 @1 D", listener.Next());
                // A sixth line goes onto page 3, which is not open, so only the status changes:
                // still three pages, now six lines.
                server.AddPagedLine("Pages", "f");
                Assert.Equal("S 2/3/6", listener.Next());

                handler.Close();
                // Waiting until the server has seen the close command (second header C) makes sure
                // the next line is added after the page is closed. Otherwise a notice for that
                // line could arrive ahead of the page asserted below.
                Assert.NotNull(server.WaitForMessage(m => m.Type == MessageType.Command && m.Topic == "Pages" && m.Headers[1] == "C"));
                server.AddPagedLine("Pages", "g");
                // Seven lines in pages of two make four pages, and page 3 holds the fifth and
                // sixth lines, e and f.
                handler.Open(2, 3);
                Assert.Equal("P 3/4/7 e,f", listener.Next());
            });
        }

        [Fact]
        public void ALineAddedToAnOpenLastPageArrivesOnIt()
        {
            WithPagedTopic(new[] { "a", "b", "c" }, (server, listener, handler) =>
            {
                // Three lines in pages of two: page 2, the last page, holds only c.
                handler.Open(2, 2);
                Assert.Equal("P 2/2/3 c", listener.Next());
                // d lands on the open last page and the total rises to four without a new page, so
                // it arrives as an Add rather than a status change.
                server.AddPagedLine("Pages", "d");
                Assert.Equal("A 2/2/4 d", listener.Next());
            });
        }

        private class NotifyListener : ITopicNotifyTopicListener
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public void TopicAdded(string topicName, TopicDefinition definition)
            {
                // Added topics are shown with their type code and their Reference property.
                Events.Add("A " + topicName + " " + definition.Type.Code + " " + definition.GetStringProperty(TopicProperty.Reference));
            }
            public void TopicRemoved(string topicName) { Events.Add("D " + topicName); }
            public void TopicUpdated(string topicName, Dictionary<TopicProperty, object> properties)
            {
                Events.Add("U " + topicName + " " + string.Join(",", properties.Select(p => p.Key.Key + "=" + p.Value)));
            }

            public string Next()
            {
                string text;
                Assert.True(Events.TryTake(out text, 5000), "no notify notice");
                return text;
            }
        }

        [Fact]
        public void TopicNotifySendsLevelAndSelectionAndGetsAddedUpdatedAndRemovedNotices()
        {
            using (var server = StandIn.Start(s => s.NotifyTopics.Add("Notify")))
            {
                // Published before the client connects, so N/A already exists when the selection
                // is made and is reported as added at that point.
                server.Publish("N/A", "one");
                TopicMessageImpl load;
                var client = Connect(server, "Notify", out load);
                var listener = new NotifyListener();
                var handler = client.CreateTopicNotifyTopicHandler(load, listener);

                handler.SetNotificationDetails(NotificationLevel.Properties, true, true);
                // A topic set that Select refuses throws DiffusionAPIException, and the test then
                // goes on with a valid selection.
                Assert.Throws<DiffusionAPIException>(() => handler.Select(SelectionMode.Add, new TopicSet("c/[")));
                handler.Select(SelectionMode.Add, new TopicSet("N/"));
                // Selecting N/ reports the existing N/A.
                Assert.Equal("A N/A S N/A", listener.Next());
                server.Publish("N/B", "two", "h1");
                Assert.Equal("A N/B S N/B", listener.Next());
                // A second publish to an existing topic with a new header yields an update listing
                // the changed properties, not another add.
                server.Publish("N/B", "three", "h2");
                Assert.Equal("U N/B REF=N/B,LDH=h2", listener.Next());
                // Removing a selected topic gives a D notice.
                server.RemoveTopic("N/A");
                Assert.Equal("D N/A", listener.Next());
                client.Close();
            }
        }
    }
}
