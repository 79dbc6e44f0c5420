using System.Linq;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Connection.Interfaces;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify
{
    /// <summary>
    /// Handler for a topic-notify topic. It controls which topic changes the server reports and for
    /// which topics.
    /// </summary>
    public interface ITopicNotifyTopicHandler
    {
        /// <summary>
        /// Gets the <see cref="Interfaces.IDiffusionClientConnector"/>.
        /// </summary>
        IDiffusionClientConnector Connection
        {
            get;
        }

        /// <summary>
        /// Sets the notification level from the list of known <see cref="NotificationLevel"/>s.
        /// </summary>
        /// <param name="level">The <see cref="NotificationLevel"/>.</param>
        void SetNotificationLevel(NotificationLevel level);

        /// <summary>
        /// Sets the notification details, allowing manual control.
        /// </summary>
        /// <param name="addLevel">The <see cref="NotificationLevel"/> to use when topics are added.</param>
        /// <param name="notifyRemoval"><c>true</c> to include removing topics; <c>false</c> otherwise.</param>
        /// <param name="notifyUpdate"><c>true</c> to include updating topics; <c>false</c> otherwise.</param>
        void SetNotificationDetails(NotificationLevel addLevel, bool notifyRemoval, bool notifyUpdate);

        /// <summary>
        /// Gets the current notification level.
        /// </summary>
        NotificationLevel NotificationLevel
        {
            // Reflects the most recent call to either SetNotificationLevel or
            // SetNotificationDetails.
            get;
        }

        /// <summary>
        /// Gets whether this subscriber is set to be notified when a topic is removed.
        /// </summary>
        bool IsNotifyingRemoval
        {
            get;
        }

        /// <summary>
        /// Gets whether this subscriber is set to be notified when a topic is updated.
        /// </summary>
        bool IsNotifyingUpdate
        {
            get;
        }

        /// <summary>
        /// Applies the given selection to the current subscription set.
        /// </summary>
        /// <param name="mode">The <see cref="SelectionMode"/>.</param>
        /// <param name="selections">The <see cref="TopicSet"/> of selections.</param>
        void Select(SelectionMode mode, TopicSet selections);

    }
}
