using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using System.Xml.Serialization;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging.Ping
{
    /// <summary>
    /// Base class for ping messages
    /// </summary>
    public class PingMessageImpl : ControlMessage, IPingMessage
    {
		/// <summary>
		/// Creates a PingMessageImpl from a raw buffer
		/// </summary>
		/// <param name="type">The DiffusionMessageType</param>
		/// <param name="buffer">The ByteBuffer</param>
        public PingMessageImpl(DiffusionMessageType type, ByteBuffer buffer)
            : base(type, buffer)
        {
        }

		/// <summary>
		/// Creates a PingMessageImpl setting the timestamp to now
		/// </summary>
		/// <param name="type">The DiffusionMessageType</param>
        public PingMessageImpl(DiffusionMessageType type)
            : this(type, Convert.ToInt64(Utils.GetCurrentTimeMillis()))
        {
        }

        /// <summary>
        /// Builds an instance of this message using the supplied creation time.
        /// </summary>
        /// <param name="type">The DiffusionMessageType</param>
        /// <param name="creationTime">Creation time of this message.</param>
        public PingMessageImpl(DiffusionMessageType type, long creationTime)
            : base(type)
        {
            CreationTime = creationTime;
            // The creation time becomes the first fixed header, which ApplyFixedHeaders reads back
            // when parsing.
            SetFixedHeaders(CreationTime.ToString());
        }

        /// <summary>
        /// Gets or sets the creation time
        /// </summary>
        /// <value>The creation time.</value>
        public long CreationTime
        {
            get;
            set;
        }

		/// <summary>
		/// Gets the time since creation.
		/// </summary>
		/// <value>The time since creation.</value>
		public double TimeSinceCreation
		{
			get
			{
				// Both times are whole milliseconds, so the result is integral; it goes negative
				// if the local clock moved back.
				var difference = TimeSpan.FromMilliseconds(Convert.ToInt64(Utils.GetCurrentTimeMillis()) - CreationTime);
				return difference.TotalMilliseconds;
			}
        }

        /// <summary>
        /// Returns true if this is a server ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsServerPingMessage()
        {
            // This base class reports true even for client pings, since ClientPingMessageImpl does
            // not override it.
            return true;
        }

        /// <summary>
        /// False for a ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsCredentialsRejectedMessage()
        {
            return false;
        }

        /// <summary>
        /// False for a ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsCredentialsMessage()
        {
            return false;
        }

        /// <summary>
        /// False - this is a system message.
        /// </summary>
        /// <returns></returns>
        public override bool IsClientTopicMessage()
        {
            return false;
        }

        /// <summary>
        /// True - this is ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsPingMessage()
        {
            return true;
        }

        /// <summary>
        /// False for a ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsAbortNotification()
        {
            return false;
        }

        /// <summary>
        /// False for a ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsAckMessage()
        {
            return false;
        }

        /// <summary>
        /// False for a ping message.
        /// </summary>
        /// <returns></returns>
        public override bool IsFetchRequest()
        {
            return false;
        }

        /// <summary>
        /// False - this is not a TopicStatusMessage
        /// </summary>
        /// <returns></returns>
        public override bool IsTopicStatus()
        {
            return false;
        }

        /// <summary>
        /// False - this is not a cancel fragments message.
        /// </summary>
        /// <returns></returns>
        [Obsolete("This method will be removed in future versions. There is no replacement available.", false)]
        public override bool IsCancelFragments()
        {
            return false;
        }

		/// <summary>
		/// Overrides method in ControlMessageImpl to apply fixed headers.
		/// </summary>
		/// <param name="headers">The headers.</param>
        /// <param name="headerTransformer">Delegate to transform headers</param>
		/// <exception cref="DiffusionMessageException">Invalid ping timestamp header</exception>
        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            long creationTime;

            // Header 0 must be a valid long; an empty or non-numeric value is rejected.
            if (Int64.TryParse(headers[0], out creationTime))
            {
                CreationTime = creationTime;
            }
            else
            {
                throw new DiffusionMessageException("Invalid ping timestamp header");
            }
        }

		/// <summary>
		/// Gets the number of fixed headers in this message.
		/// </summary>
		/// <returns></returns>
        protected override int GetNumberOfFixedHeaders()
        {
            // Subclasses that add fixed headers must raise this count; the server ping uses 2.
            return 1;
        }
    }
}
