/*
 * Owns a topic tree and manages topics, topic loaders, client groups and publishing. Topics are
 * added by name alone or under a parent node, with optional ITopicData or TopicDetails, and are
 * removed singly or as a TopicSet. Loaders are registered against a topic pattern and looked up by
 * topic name, and client groups are created, fetched and removed by name.
 */
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicProvider
    {
        ITopicTree TopicTree { get; }

        ITopic AddTopic(string topicName);

        ITopic AddTopic(string topicName, ITopicData data);

        ITopic AddTopic(string topicName, TopicDetails details);

        ITopic AddTopic(string topicName, ITopicTreeNode parent);

        ITopic AddTopic(string topicName, ITopicTreeNode parent, ITopicData data);

        ITopic AddTopic(string topicName, ITopicTreeNode parent, TopicDetails details);

        void AddTopics(TopicSet topics, ITopicTreeNode parent);

        void AddTopics(TopicSet topics);

        List<ITopic> Topics { get; }

        int NumberOfTopics { get; }

        ITopic GetTopic(string topicName);

        ITopic GetTopic(ITopicMessage message);

        bool RemoveTopic(string topicName);

        TopicSet RemoveTopics(TopicSet topics);

        void AddTopicLoader(ITopicLoader topicLoader, string topicPattern);

        bool RemoveTopicLoader(ITopicLoader topicLoader);

        ITopicLoader GetTopicLoader(string topicName);

        bool IsTopicAliasing { get; set; }

        /// <summary>
        /// Takes the same force flag as ITopic.SubscribeClients and ITopicClient.Subscribe.
        /// </summary>
        void SubscribeClients(ITopic topic, bool force);

        IClientGroup CreateClientGroup(string groupName);

        IClientGroup GetClientGroup(string groupName);

        List<string> GetClientGroupMembership(ITopicClient client);

        bool RemoveClientGroup(string groupName);

        ITopicMessage CreateLoadMessage(string topicName);

        ITopicMessage CreateDeltaMessage(string topicName);

        void PublishMessage(ITopicMessage message);
      
        /// <summary>
        /// Takes both a message and a client, matching the PublishExclusiveMessage signature on
        /// ITopicData.
        /// </summary>
        void PublishExclusiveMessage(ITopicMessage message, ITopicClient client);

        long AckTimeout { get; set; }

    }
}
