using System.Collections.Generic;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify
{
    /// <summary>
    /// Receives the notices chosen through ITopicNotifyTopicHandler. TopicRemoved and TopicUpdated
    /// fire only when the matching notify flags are enabled.
    /// </summary>
    public interface ITopicNotifyTopicListener
    {

        /// <summary>
        /// Called when a topic is added.
        /// </summary>
        /// <param name="topicName">The name of the changed topic.</param>
        /// <param name="definition">The <see cref="TopicDefinition"/>.</param>
        void TopicAdded(string topicName, Messaging.Topic.TopicDefinition definition);


        /// <summary>
        /// Called when a topic removed.
        /// </summary>
        /// <param name="topicName">The name of the changed topic.</param>
        void TopicRemoved(string topicName);

        /// <summary>
        /// Called when topic has been updated.
        /// </summary>
        /// <param name="topicName">The name of the changed topic.</param>
        /// <param name="properties">A set of <see cref="TopicProperty"/> values.</param>
        void TopicUpdated(string topicName, Dictionary<TopicProperty, object> properties);

    }
}
