/*
 * A delta topic message that always reports that an acknowledgement is required. It carries its
 * ack id as the second fixed header. It can be built from a received buffer, from an external
 * message, or from an ack id alone.
 */
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
	public class DeltaMessageAck : TopicMessageImpl
	{
		public override string AckId { get; set; }

		public DeltaMessageAck(ByteBuffer buffer)
			: base(DiffusionMessageType.DeltaAck, buffer)
		{
		}

		public DeltaMessageAck(IExternalMessage message)
			: base(message)
		{
		}

		/// <summary>
		/// The cast picks the ByteBuffer overload, because a bare null would be ambiguous among the
		/// three single-argument constructors. The ack id is set only after that constructor runs.
		/// </summary>
		public DeltaMessageAck(string ackId) : this((ByteBuffer)null)
		{
			AckId = ackId;
		}

		public override bool IsAckRequired()
		{
			return true;
		}

		override protected void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
		{
			// headers[1] holds the ack id, which matches the fixed header count of 2 returned
			// below.
			AckId = headers[1];
			base.ApplyFixedHeaders(headers, headerTransformer);
		}

		override protected int GetNumberOfFixedHeaders()
		{
			return 2;
		}

		public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
		{
			// The copy is a plain DeltaMessage for the same topic. The ack id is not carried over.
			return new DeltaMessage(TopicName);
		}

		public override bool IsDelta
		{
			get { return true; }
		}
	}
}
