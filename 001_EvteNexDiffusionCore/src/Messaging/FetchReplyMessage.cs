/*
 * A topic message of type FetchReply. It can be built from an external message, from a topic and
 * capacity, by copying the headers and body of another topic message, or by parsing a buffer.
 * CreateDuplicateMessage makes an empty reply for the same topic. That reply is sized by
 * FragmentSize for fragmented types and by Capacity otherwise, and it keeps the ack requirement
 * and timeout.
 */
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging
{
	public class FetchReplyMessage : TopicMessageImpl
	{
		public FetchReplyMessage(IExternalMessage message)
			: base(message)
		{
		}

		public FetchReplyMessage(string topic, int capacity)
			: base(DiffusionMessageType.FetchReply, topic, capacity, null)
		{
		}

		/// <summary>
		/// The message is cast to TopicMessageImpl, so any other ITopicMessage implementation
		/// throws InvalidCastException.
		/// </summary>
		public FetchReplyMessage(ITopicMessage message, List<string> additionalHeaders)
			: base(DiffusionMessageType.FetchReply, message.TopicName, ((TopicMessageImpl)message).Capacity(), null)
		{
			List<string> allHeaders;
			if (additionalHeaders != null && additionalHeaders.Count > 0)
			{
				// Copies the headers into a new list before appending, so the source message's
				// header list is not altered. With no extra headers, the source list is passed as
				// it is.
				allHeaders = new List<string>(message.GetHeaders());
				allHeaders.AddRange(additionalHeaders);
			}
			else
			{
				allHeaders = message.GetHeaders();
			}

			SetHeaders(allHeaders);
			SetBodyFromMessage((TopicMessageImpl)message);
		}

		/// <summary>
		/// The body is copied through a cast to DataMessageImpl, so the message must be one.
		/// </summary>
		public FetchReplyMessage(string topic, ITopicMessage message)
			: base(DiffusionMessageType.FetchReply, topic, message.Size(), null)
		{
			SetHeaders(message.GetHeaders().ToArray());
			SetBodyFromMessage((DataMessageImpl)message);
		}

		/// <summary>
		/// The type is read from the buffer itself rather than fixed to FetchReply.
		/// </summary>
		public FetchReplyMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
			: base(MessageUtils.GetMessageType(buffer), buffer, topicAliasMap)
		{
		}

		public override bool IsFetchReply { get { return true; } }

		public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
		{
			TopicMessageImpl copy = FragmentedMessageHelper.IsFragmentedType(MessageType)
				? new FetchReplyMessage(TopicName, FragmentSize)
				: new FetchReplyMessage(TopicName, Capacity());

			if (IsAckRequired())
			{
				copy.SetAckRequired();
				copy.AckTimeout = AckTimeout;
			}

			return copy;
		}
	}
}
