using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Abstract type for control messages
    /// </summary>
    public abstract class ControlMessage : MessageImpl
    {
        /// <summary>
        /// Construct message type
        /// </summary>
        /// <param name="type">Message type</param>
        protected ControlMessage(DiffusionMessageType type) : base(type)
        {
        }

        /// <summary>
        /// Construct message type
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="buffer">Message content buffer</param>
        protected ControlMessage(DiffusionMessageType type, ByteBuffer buffer) : base(type, buffer, null)
        {
        }

        /// <summary>
        /// Returns string representation of the message - this is NOT THE WIRE FORMAT
        /// </summary>
        /// <returns>string representation of message</returns>
        public override string ToString()
        {
            // Renders as (L=length,T=type,E=0) followed by bracketed headers using display forms
            // of the delimiters.
            var result = new StringBuilder();
            result.Append("(L=");
            result.Append(GetMessageLength());
            result.Append(",T=");
            result.Append(MessageUtils.GetMessageType((byte)MessageType));
            result.Append(",E=0)");
            if (HasHeaders)
            {
                result.Append("[");
                bool needsDelimiter = false;
                foreach (string header in GetAllHeaders())
                {
                    if (needsDelimiter)
                    {
                        result.Append(MessageUtils.fieldDelimiterDisplay);
                    }
                    else
                    {
                        needsDelimiter = true;
                    }
                    result.Append(header);
                }
                result.Append(MessageUtils.recordDelimiterDisplay);
                result.Append("]");
            }
            return result.ToString();
        }

        /// <summary>
        /// Get the total length of this message including headers.
        /// </summary>
        /// <returns>Total length of message</returns>
        public override int GetMessageLength()
        {
            // A control message carries no payload, so its total length equals its header length.
            return HeaderLength;
        }

        /// <summary>
        /// For internal use only. No guarantees will given for future compatibility, robustness and scalability.
        /// 
        /// Returns a buffer containing the wire-format headers for this message.
        /// </summary>
        /// <param name="capabilities">Connection capabilities</param>
        /// <param name="fragmented">true if the returned buffer is needed for sending a sequence of fragmented buffers</param>
        /// <returns>buffer containing the wire-format headers</returns>
        [System.Obsolete("The method definition will change in future versions. The fragmented parameter will be removed.")]
        public override ByteBuffer GetBufferForWriting(ConnectionCapabilities capabilities, bool fragmented = false)
        {
            // The buffer is sized to the header length, so the header bytes written below must
            // fill it exactly.
            var messageLength = HeaderLength;
            var buf = new ByteBuffer(messageLength);
            try
            {
                MessageUtils.SetMessageLength(buf, messageLength);
            }
            catch (System.Exception e)
            {
                // A length too large for the prefix is logged, not thrown, and the message is
                // still built.
                LogService.Fatal(e.StackTrace);
            }
            MessageUtils.SetMessageType(buf, MessageType);

            // Control messages always use encoding 0.
            MessageUtils.SetMessageEncoding(buf, (byte)MessageEncodingType.NONE);

            // The position is left at the start of the headers.
            buf.Position = MessageUtils.GetStaticHeaderLength();

            // this function dumbs down to two lists for this purpose
            if (HasHeaders)
            {
                bool needsDelimiter = false;
                foreach (string hdr in GetAllHeaders())
                {
                    if (needsDelimiter)
                    {
                        buf.Put(FIELD_DELIMITER);
                    }
                    else
                    {
                        needsDelimiter = true;
                    }

                    byte[] bytes;
                    try
                    {
                        bytes = System.Text.Encoding.UTF8.GetBytes(hdr);
                    }
                    catch( System.Exception )
                    {
                        bytes = System.Text.Encoding.Default.GetBytes(hdr);
                    }
                    buf.Put(bytes);
                }
                // The record delimiter closes the header record; no delimiter is written when
                // there are no headers.
                buf.Put(RECORD_DELIMITER);
            }
            // Rewinding before return lets the caller read from the first byte.
            buf.Rewind();
            // The message counts as locked once its wire form has been built.
            IsLocked = true;

            return buf;
        }

        public override bool IsControlMessage()
        {
            return true;
        }

        public virtual bool IsEventDistributorControlMessage()
        {
            return false;
        }

        public virtual bool IsExternalPublisherControlMessage()
        {
            return false;
        }

        public virtual bool IsCloseRequest()
        {
            return false;
        }

        /// <summary>
        /// A control message holds only its headers, so its capacity is its header length.
        /// </summary>
        public override int Capacity()
        {
            return HeaderLength;
        }
    }
}
