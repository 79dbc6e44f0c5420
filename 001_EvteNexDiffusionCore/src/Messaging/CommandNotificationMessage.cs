/*
 * Builds and parses delta messages whose second fixed header gives a notification type, held in
 * NotificationType. The four static strings give the single-letter type codes that callers can
 * pass. The parse, duplicate and header-count logic match CommandMessage, with the type in place
 * of the command.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    public class CommandNotificationMessage : DeltaMessage
    {

        /// <summary>
        /// Public static fields that are not readonly, so any code can reassign them.
        /// </summary>
        public static string Page = "P";
        public static string Status = "S";
        public static string Update = "U";
        public static string Add = "A";

        public String NotificationType { get; set; }

        public CommandNotificationMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap) : base(buffer, topicAliasMap)
        {
        }

        public CommandNotificationMessage(IExternalMessage message)
            : base(message)
        {
        }

        /// <summary>
        /// The type header costs type.Length + 1 bytes on top of the topic-based capacity.
        /// </summary>
        public CommandNotificationMessage(string topic, string type, TopicAliasMap topicAliasMap, int capacity)
            : base(
                DiffusionMessageType.CommandNotification,
                MessageUtils.CalculateMessageCapacity(topic, capacity) + (type.Length + 1),
                topicAliasMap, topic, type) { NotificationType = type; }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // Taken from headers[1] before DeltaMessage resolves the topic alias in headers[0].
            NotificationType = headers[1];
            base.ApplyFixedHeaders(headers, headerTransformer);
        }

        public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
        {
            // The body is not copied here; only the topic, type, capacity and topic number are.
            DeltaMessage duplicate = new CommandNotificationMessage(TopicName, NotificationType, topicAliasMap, Capacity());
            duplicate.TopicNumber = TopicNumber;
            return duplicate;
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // The topic and the notification type.
            return 2;
        }
    }
}
