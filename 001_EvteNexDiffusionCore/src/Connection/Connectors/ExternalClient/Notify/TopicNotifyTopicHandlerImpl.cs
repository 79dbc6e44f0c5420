using System;
using System.Collections.Concurrent;
using System.Linq;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Data.metadata;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify
{
    /// <summary>
    /// The topic listener that allows topic metadata to be installed as a topic.
    /// </summary>
    public class TopicNotifyTopicHandlerImpl : ITopicNotifyTopicHandler, ITopicListener
    {
        #region Public Properties

        /// <summary>
        /// The connection.
        /// </summary>
        public IDiffusionClientConnector Connection { get; set; }
        #endregion

        #region Private Properties

        /// <summary>
        /// The current notification level.
        /// </summary>
        NotificationLevel theNotificationLevel = NotificationLevel.Minimum;


        /// <summary>
        /// Whether to notify deletions.
        /// </summary>
        bool thisNotifiesDeletions;


        /// <summary>
        /// Whether to notify updates.
        /// </summary>
        bool thisNotifiesUpdates;


        /// <summary>
        /// The listener.
        /// </summary>
        readonly ITopicNotifyTopicListener theListener;


        /// <summary>
        /// The topic name we watch.
        /// </summary>
        readonly string theTopicName;


        /// <summary>
        /// The metadata cache.
        /// </summary>
        readonly ConcurrentDictionary<string, IMNode> theMetadataCache = new ConcurrentDictionary<string, IMNode>();
        #endregion

        #region Constructor

        /// <summary>
        /// Construct a new topic notify topic handler.
        /// </summary>
        /// <param name="connection">connection</param>
        /// <param name="loadMessage">The first load message received from the server</param>
        /// <param name="listener">The listener to pass notification to</param>
        public TopicNotifyTopicHandlerImpl(IDiffusionClientConnector connection, ITopicMessage loadMessage,
                                           ITopicNotifyTopicListener listener)
        {
            // Both fields are assigned before the checks, but a failing check still throws, so no
            // half-built handler escapes.
            Connection = connection;
            theListener = listener;

            if (loadMessage == null)
            {
                throw new DiffusionAPIException("Load message must be specified.");
            }

            if (!loadMessage.IsTopicNotifyLoad)
            {
                throw new DiffusionAPIException("The supplied message is not a topic notify load.");
            }

            if (listener == null)
            {
                throw new DiffusionAPIException("Listener not supplied.");
            }

            // Every command this handler sends is addressed to this topic name.
            theTopicName = loadMessage.TopicName;

            // Add as a priority listener.
            Connection.TopicListeners.AddPriorityTopicListener(theTopicName, this);
        }
        #endregion

        /// <summary>
        /// Create a command message.
        /// </summary>
        /// <param name="command">Command name.</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>The message</returns>
        CommandMessage CreateCommandMessage(string command, params string[] parameters)
        {
            // This is only a starting size: the command plus 10, then each parameter plus 5. For
            // "L" with "A","True","False","False" that is 11+6+9+10+10 = 46.
            int messageLength = command.Length + 10;
            messageLength = parameters.Aggregate(messageLength, (current, parameter) => current + (parameter.Length + 5));

            var message = new CommandMessage(theTopicName, command, Connection.TopicAliasMap, messageLength);
            message.SetHeaders(parameters);

            return message;
        }


        /// <summary>
        /// Handle an add notification.
        /// </summary>
        /// <param name="message">The notification.</param>
        void HandleAddNotification(CommandNotificationMessage message)
        {
            string topicName = message.GetHeader(0);

            // Parsing happens outside the try, so a malformed notification throws to the caller
            // and does not reach the listener.
            TopicDefinition definition = TopicNotifyIO.ParseAddNotification(message, theMetadataCache);

            // Listener exceptions are logged and swallowed so that one failing callback does not
            // break message dispatch.
            try
            {
                theListener.TopicAdded(topicName, definition);
            }
            catch (Exception e)
            {
                LogService.Error(string.Format("Exception notifying 'topic add' to {0}: {1}", theListener,
                                               e.Message));
            }
        }


        /// <summary>
        /// Handle an remove notification.
        /// </summary>
        /// <param name="message">The notification.</param>
        void HandleRemoveNotification(CommandNotificationMessage message)
        {
            string topicName = message.GetHeader(0);
        
            try
            {
                theListener.TopicRemoved(topicName);
            }
            catch (Exception e)
            {
                LogService.Error(string.Format("Exception notifying 'topic remove' to '{0}': {1}", theListener, e));
            }
        }


        /// <summary>
        /// Handle an update notification.
        /// </summary>
        /// <param name="message">The notification.</param>
        void HandleUpdateNotification(CommandNotificationMessage message)
        {
            string topicName = message.GetHeader(0);

            var properties = TopicNotifyIO.ParseUpdateNotification(message);

            try
            {
                theListener.TopicUpdated(topicName, properties);
            }
            catch (Exception e)
            {
                LogService.Error(string.Format("Exception notifying 'topic update' to '{0}': {1}", theListener, e));
            }
        }

        #region Public Methods

        /// <summary>
        /// Set the notification level.
        /// </summary>
        /// <param name="level">The new level.</param>
        public void SetNotificationLevel(NotificationLevel level)
        {
            // Setting only the level turns off both removal and update notifications.
            SetNotificationDetails(level, false, false);
        }


        /// <summary>
        /// Set the notification details.
        /// </summary>
        /// <param name="addLevel">The add level</param>
        /// <param name="notifyRemoval">Whether to notify removal.</param>
        /// <param name="notifyUpdate">Whether to notify update.</param>
        public void SetNotificationDetails(NotificationLevel addLevel, bool notifyRemoval, bool notifyUpdate)
        {
            // The reference null check suggests NotificationLevel is a class and not an enum.
            if (addLevel == null)
            {
                throw new DiffusionAPIException("Level not supplied.");
            }

            // The parameters are sent in the order level code, true, removal, update, and the
            // second value is always "True".
            CommandMessage message = CreateCommandMessage(TopicNotifyIO.LevelCommand, 
                addLevel.NotificationCode, Convert.ToString(true), Convert.ToString(notifyRemoval), Convert.ToString(notifyUpdate));

            // Local state is updated before Send, so a failed send leaves the getters reporting
            // values the server may not have.
            theNotificationLevel = addLevel;
            thisNotifiesDeletions = notifyRemoval;
            thisNotifiesUpdates = notifyUpdate;

            Connection.Send(message);
        }


        /// <summary>
        /// Get the current notification level.
        /// </summary>
        public NotificationLevel NotificationLevel
        {
            get
            {
                return theNotificationLevel;
            }
        }


        /// <summary>
        /// Get whether we are notifying deletions.
        /// </summary>
        public bool IsNotifyingRemoval
        {
            get
            {
                return thisNotifiesDeletions;
            }
        }


        /// <summary>
        /// Get whether we are notifying updates.
        /// </summary>
        public bool IsNotifyingUpdate
        {
            get
            {
                return thisNotifiesUpdates;
            }
        }


        /// <summary>
        /// Set an up to date selection.
        /// </summary>
        /// <param name="mode">The mode for this selection</param>
        /// <param name="selections">The selections</param>
        public void Select(SelectionMode mode, TopicSet selections)
        {
            if (mode == null)
            {
                throw new DiffusionAPIException("No mode specified.");
            }

            string selectionString;
            // Clear sends an empty selection string and ignores any selections passed in.
            if (mode == SelectionMode.Clear)
            {
                selectionString = string.Empty;
            }
            else
            {
                // For any mode other than Clear, a null or empty set sends nothing at all.
                if (selections == null || selections.Count == 0)
                {
                    return;
                }

                // An invalid set is refused before anything is sent.
                if (!selections.Validate(true))
                {
                    throw new DiffusionAPIException("Invalid topic selection: " + selections);
                }
                selectionString = selections.ToString();
            }

            CommandMessage message = CreateCommandMessage(TopicNotifyIO.SelectCommand, 
                mode.Code, selectionString);

            Connection.Send(message);
        }

        /// <summary>
        /// Process a topic message.
        /// </summary>
        /// <param name="source">The message source the message was received from</param>
        /// <param name="message">The message</param>
        public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
        {
            // Only delta messages that are command notifications are dispatched; all others are
            // silently consumed.
            if (message.IsDelta)
            {
                var notificationMessage = message as CommandNotificationMessage;
                if (notificationMessage != null)
                {
                    string type = notificationMessage.NotificationType;

                    switch (type)
                    {
                        case TopicNotifyIO.AddNotificationType:
                            HandleAddNotification(notificationMessage);
                            break;

                        case TopicNotifyIO.RemoveNotificationType:
                            HandleRemoveNotification(notificationMessage);
                            break;

                        case TopicNotifyIO.UpdateNotificationType:
                            HandleUpdateNotification(notificationMessage);
                            break;
                        default:
                            LogService.Warning(string.Format("Unrecognised notification type: '{0}'", type));
                            break;
                    }
                }
            }

            // Returning true for every message, including unrecognised ones.
            return true;
        }
        #endregion
    }
}
