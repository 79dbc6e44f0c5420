namespace EvteNex.DiffusionCore.Messaging.Ack
{
    using System;
    using System.Collections.Generic;

    using EvteNex.DiffusionCore.Buffering;
    using EvteNex.DiffusionCore.Buffering.Service;
    using EvteNex.DiffusionCore.Enums;


    /// <summary>
    /// Class for ack notification, which is sent by clients to signal receipt of a message.
    /// There is an auto generator of unique Ids that can be used. <see cref="ServerAckManager"/> 
    /// </summary>
    public class AckMessage : ControlMessage
    {
        /// <summary>
        /// Get the unique identifier of this message.
        /// </summary>
        public string AckId { get; set; }

        /// <summary>
        /// Construct an Ack message
        /// </summary>
        /// <param name="buffer">incoming buffer</param>
        public AckMessage(ByteBuffer buffer)
            : base(DiffusionMessageType.Ack, buffer)
        {
        }

        /// <summary>
        /// Construct an Ack Message
        /// </summary>
        /// <param name="ackId">The unique identifier of this message</param>
        public AckMessage(string ackId)
            : base(DiffusionMessageType.Ack)
        {
            AckId = ackId;

            // The id goes into the fixed header so it is written on the wire; a null id is stored
            // as an empty string.
            SetFixedHeaders(ackId);
        }

        #region Basic Method Impl

        /// <summary>
        /// Decide if the message is a server ping message
        /// </summary>
        /// <returns>Return a non false value. The message is a server ping message, otherwise not</returns>
        public override bool IsServerPingMessage()
        {
            return false;
        }

        public override bool IsCredentialsRejectedMessage()
        {
            return false;
        }

        public override bool IsCredentialsMessage()
        {
            return false;
        }

        /// <summary>
        /// Client topic message?
        /// </summary>
        /// <returns>Return value</returns>
        public override bool IsClientTopicMessage()
        {
            return false;
        }

        /// <summary>
        /// Is ping message?
        /// </summary>
        /// <returns>return a bool value</returns>
        public override bool IsPingMessage()
        {
            return false;
        }

        /// <summary>
        /// Is abort notification?
        /// </summary>
        /// <returns>bool</returns>
        public override bool IsAbortNotification()
        {
            return false;
        }

        /// <summary>
        /// Decide if the message is an ack message
        /// </summary>
        /// <returns>Always true</returns>
        public override bool IsAckMessage()
        {
            return true;
        }

        /// <summary>
        /// Is fetch request?
        /// </summary>
        /// <returns>bool</returns>
        public override bool IsFetchRequest()
        {
            return false;
        }

        /// <summary>
        /// Is topic status?
        /// </summary>
        /// <returns>bool</returns>
        public override bool IsTopicStatus()
        {
            return false;
        }

        [Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public override bool IsCancelFragments()
        {
            return false;
        }

        public override int Capacity()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Apply the fixed headers of the message.
        /// Used to set message specific headers and fields.
        /// </summary>
        /// <param name="headers">The headers containing the fields that need to be parsed.</param>
        /// <param name="headerTransformer">The optional transformer to use</param>
        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // Only the first fixed header is used; GetNumberOfFixedHeaders ensures it exists.
            AckId = headers[0];
        }

        /// <summary>
        /// Returns the number of fixed headers the Ack message has.
        /// </summary>
        /// <returns>1 (the ID of the ack message)</returns>
        protected override int GetNumberOfFixedHeaders()
        {
            // Messages with no headers are rejected during unpacking because one fixed header is
            // required.
            return 1;
        }
        #endregion
    }
}
