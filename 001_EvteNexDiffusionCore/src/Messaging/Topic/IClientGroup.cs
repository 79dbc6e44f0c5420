using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// A named set of clients that messages can be sent to as one group.
    /// </summary>
    public interface IClientGroup
    {
        string Name { get; set; }

        ITopicProvider TopicProvider { get; }

        /// <summary>
        /// Sends to every client in the group. PublishExclusiveMessage instead skips one client.
        /// </summary>
        void Send(ITopicMessage message);

        /// <summary>
        /// Publishes a Topic Message to all clients except the specified exclusion client.
        /// </summary>
        /// <param name="message">The <see cref="TopicMessageImpl"/> to be sent to the clients</param>
        /// <param name="excludeClient">The <see cref="ITopicClient"/> to be excluded from receiving the update.</param>
        void PublishExclusiveMessage(ITopicMessage message, ITopicClient excludeClient);

        /// <summary>
        /// Add and remove return bool, so callers can tell whether the membership changed.
        /// </summary>
        bool RemoveClient(ITopicClient client);

        bool AddClient(ITopicClient client);

        List<ITopicClient> Clients { get; }

        /// <summary>
        /// Removes every client while leaving the group open. Close is separate and sets IsClosed.
        /// </summary>
        void RemoveAllClients();

        void Close();

        bool IsClosed { get; }

        bool ContainsClient(ITopicClient client);

        /// <summary>
        /// Union and Intersect return an IClientGroup result.
        /// </summary>
        IClientGroup Union(IClientGroup group);

        IClientGroup Intersect(IClientGroup group);
    }
}
