/*
 * Combines the base connector, listener access and cascading events into a connector that routes
 * inbound topic messages to registered listeners. It also creates handlers for service, paged and
 * notification topics. Each Create*Handler call pairs a topic message with the listener that will
 * take that handler's callbacks.
 */
using System;
using System.Text.RegularExpressions;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// A connector offering topic listeners and topic handlers.
    /// </summary>
    public interface IDiffusionTopicConnector
        : IDiffusionBaseConnector,
        IDiffusionListenerBase,
        ICascadable
    {
        DateTime LastInteraction { get; }

        void AddGlobalTopicListener(ITopicListener listener);

        /// <summary>
        /// Takes a delegate rather than an ITopicListener, and both a TopicSet and a Regex for
        /// matching topic names.
        /// </summary>
        void AddTopicListener(Action<TopicMessageImpl> listener, TopicSet topics, Regex topicRegex);

        void AddTopicListener(ITopicListener listener, TopicSet topics);

        void AddTopicListener(ITopicListener listener, params string[] topics);

        void AddServerConnectionListener(Interfaces.IServerConnectionListener listener);

        /// <summary>
        /// Removal takes only the listener, so it cannot detach a listener from just some of its
        /// topics.
        /// </summary>
        void RemoveTopicListener(ITopicListener listener);

        IServiceTopicHandler CreateServiceTopicHandler(ITopicMessage message, IServiceTopicListener listener);

        IPagedTopicHandler CreatePagedTopicHandler(ITopicMessage message, IPagedTopicListener listener);

        ITopicNotifyTopicHandler CreateTopicNotifyTopicHandler(ITopicMessage message, ITopicNotifyTopicListener listener);
    }
}
