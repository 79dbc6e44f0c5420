using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// This interface provides functionality to allow topic messages to be transmitted whilst also allowing the client to manage topic subscriptions.
    /// </summary>
    public interface ITopicClient : IClientConnection
    {
        /// <summary>
        /// Send and Acknowledge report through a bool whether the action happened.
        /// </summary>
        bool Send(ITopicMessage message);

        bool Acknowledge(ITopicMessage message);

        /// <summary>
        /// The TopicSet overloads return the list of topics actually affected.
        /// </summary>
        bool Subscribe(ITopic topic, bool force);

        List<ITopic> Subscribe(TopicSet topicSet, bool force);
        
        bool Unsubscribe (ITopic topic);

        List<ITopic> Unsubscribe(TopicSet topicSet);

        List<ITopic> Topics { get; }

        bool IsSubscribed(ITopic topic);

        /// <summary>
        /// SelectsTopic is a separate check from IsSubscribed.
        /// </summary>
        bool SelectsTopic(ITopic topic);
    }
}
