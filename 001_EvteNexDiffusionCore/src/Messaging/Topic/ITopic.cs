/*
 * A topic node that can add child topics, optionally holds ITopicData, and carries a reference
 * string and an arbitrary attachment. It also tracks subscribers and statistics, and builds and
 * publishes load and delta messages.
 */
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopic : ITopicTreeNode
    {
        string Name { get; }

        ITopicProvider TopicProvider { get; }

        ITopic AddTopic(string topicName);

        ITopic AddTopic(string topicName, ITopicData data);

        bool HasData { get; }

        ITopicData Data { get; }

        string Reference { get; set; }
        
        object Attach(object attachment);

        object Attachment { get; }

        int CurrentNumberOfSubscribers { get; }

        bool HasSubscribers();

        TopicStatisticsImpl Statistics { get; set; }

        /// <summary>
        /// The capacity overloads let the caller size the new message, and the parameterless ones
        /// leave sizing to the implementation.
        /// </summary>
        ITopicMessage CreateLoadMessage();

        ITopicMessage CreateLoadMessage(int capacity);

        ITopicMessage CreateDeltaMessage(int capacity);

        ITopicMessage CreateDeltaMessage();

        void PublishMessage(ITopicMessage message);
        
        List<IClient> Clients { get; }

        void SubscribeClients(bool force);
    }
}
