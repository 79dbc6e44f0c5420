/*
 * A control message that names a set of topics. When it is built from a TopicSet, the set's string
 * form becomes the single fixed header and any extra headers follow it. When it is built from a
 * buffer, ApplyFixedHeaders parses header 0 back into a TopicSet. Among its message-kind checks,
 * only IsFetchRequest answers true.
 */
using System;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
	public class FetchMessage : ControlMessage
	{
		public TopicSet Topics { get; set; }
		public FetchMessage(ByteBuffer buffer) : base(DiffusionMessageType.Fetch, buffer)
		{
		}
		public FetchMessage(TopicSet topics, List<string> headers) : base(DiffusionMessageType.Fetch)
		{
			Topics = topics;
			SetFixedHeaders(topics.ToString());
			// Extra headers are optional. A null list leaves only the fixed topic header.
			if (headers != null)
			{
				SetHeaders(headers);
			}
		}

		protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
		{
			// Rebuilds the set from the one fixed header written by the TopicSet constructor.
			Topics = new TopicSet(headers[0]);
		}

		protected override int GetNumberOfFixedHeaders()
		{
			return 1;
		}

		public override bool IsServerPingMessage() { return false; }
		public override bool IsCredentialsRejectedMessage() { return false; }
		public override bool IsCredentialsMessage() { return false; }
		public override bool IsClientTopicMessage() { return false; }
		public override bool IsPingMessage() { return false; }
		public override bool IsAbortNotification() { return false; }
		public override bool IsAckMessage() { return false; }
		public override bool IsFetchRequest() { return true; }
		public override bool IsTopicStatus() { return false; }
		[Obsolete("This method will be removed in future versions. There is no replacement available.", false)]
		public override bool IsCancelFragments() { return false; }

		/// <summary>
		/// Returns the same value as Topics, which is null if nothing has set it.
		/// </summary>
		public TopicSet GetTopicSet()
		{
			return Topics;
		}
	}
}
