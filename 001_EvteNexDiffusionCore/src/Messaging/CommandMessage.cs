/*
 * Builds and parses delta messages whose second fixed header is a command string, held in Command.
 * When it is built from a topic and a command, the buffer gets command.Length + 1 extra bytes.
 * Parsing reads the command from headers[1], then lets DeltaMessage turn headers[0] into a topic
 * name.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    public class CommandMessage : DeltaMessage
    {
        public String Command { get; set; }

        public CommandMessage(ByteBuffer buffer, TopicAliasMap aliasMap) : base(buffer, aliasMap)
        {
        }

        public CommandMessage(IExternalMessage message)
            : base(message)
        {
        }

        public CommandMessage(string topic, string command, TopicAliasMap topicAliasMap, int capacity)
            : base(
                DiffusionMessageType.Command,
                MessageUtils.CalculateMessageCapacity(topic, capacity) + (command.Length + 1),
                topicAliasMap, topic, command) { Command = command; }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // Read before the base call, which may rewrite headers[0] to an alias or throw on an
            // unknown alias.
            Command = headers[1];
            base.ApplyFixedHeaders(headers, headerTransformer);
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // The topic header and the command.
            return 2;
        }

        public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
        {
            // The new message gets the current capacity and topic number but not the body.
            DeltaMessage duplicate = new CommandMessage(TopicName, Command, topicAliasMap, Capacity());
            duplicate.TopicNumber = TopicNumber;
            return duplicate;
        }
    }
}
