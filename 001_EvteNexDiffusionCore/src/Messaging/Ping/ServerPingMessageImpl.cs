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
	/// A message sent to a client from a server reflecting the timestamp
    /// and the current queue size at the server.
	/// </summary>
    public class ServerPingMessageImpl : PingMessageImpl, IServerPingMessage
    {
		/// <summary>
		/// Create the ServerPingMessageImpl from a ByteBuffer
		/// </summary>
		/// <param name="buffer"></param>
        public ServerPingMessageImpl(ByteBuffer buffer)
            : base(DiffusionMessageType.PingServer, buffer)
        {

        }

		public ServerPingMessageImpl()
            : base(DiffusionMessageType.PingServer)
        {
            QueueSize = 0;
            // The queue size is written through SetHeaders instead of a second fixed header,
            // unlike the creation time.
            SetHeaders(QueueSize.ToString());
        }

        public ServerPingMessageImpl(long creationTime, int queueSize)
            : base(DiffusionMessageType.PingServer, creationTime)
        {
            QueueSize = queueSize;
            SetHeaders(QueueSize.ToString());
        }

        /// <summary>
        /// Gets or sets the queue size.
        /// </summary>
        /// <value>The queue size.</value>
        public int QueueSize 
        { 
            get; set; 
        }

		/// <summary>
		/// Overrides method in ControlMessageImpl to apply fixed headers.
		/// </summary>
        /// <param name="headers">The headers.</param>
        /// <param name="headerTransformer">Delegate to transform headers</param>
        /// <exception cref="DiffusionMessageException">Invalid ping queue size header</exception>
        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // The base call runs first so the creation time in header 0 is read before the queue
            // size.
            base.ApplyFixedHeaders(headers, headerTransformer);

            try
            {
                // Header 1 holds the queue size; a missing or non-numeric value is turned into a
                // message exception.
                QueueSize = Convert.ToInt32(headers[1]);
            }
            catch (Exception ex)
            {
                throw new DiffusionMessageException("Invalid ping queue size header: " + ex.Message);
            }
        }

		/// <summary>
		/// Gets the number of fixed headers in this message.
		/// </summary>
		/// <returns></returns>
        protected override int GetNumberOfFixedHeaders()
        {
            // Two fixed headers: the creation time and then the queue size.
            return 2;
        }

    }
}
