using System;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.MessageHandling
{
    /// <summary>
    /// Manages all aspects of the encoding and decoding of message for a given pre-message length size.
    /// </summary>
	public abstract class MessageHandler {
		/// <summary>
		/// Writes the length prefix at offset 0; subclasses throw when the value does not fit their
		/// prefix size.
		/// </summary>
		internal abstract void SetMessageLength(ByteBuffer buffer, int length);
		internal abstract int? GetMessageLength(ByteBuffer buffer);
	    /// <summary>
	    /// Largest message length the prefix of this handler can carry.
	    /// </summary>
	    internal abstract int GetMaximumMaximumMessageSize();
		internal int MessageLengthSize { get; set; }
		internal int StaticHeaderLength { get; set; }
		internal int MessageTypePosition { get; set; }
		internal int MessageEncodingPosition { get; set; }
		internal int MinimumMaximumMessageSize { get; set; }

		/// <summary>
		/// Layout is length prefix, then one type byte, then one encoding byte; with a 2-byte
		/// prefix the type sits at 2, the encoding at 3 and the static header is 4 bytes.
		/// </summary>
		internal MessageHandler(int messageLengthSize) {
			MessageLengthSize = messageLengthSize;
			StaticHeaderLength = messageLengthSize + 2;
			MessageTypePosition = messageLengthSize;
			MessageEncodingPosition = messageLengthSize + 1;
		    // Smallest permitted maximum message size is the static header plus 10, for example 13
		    // for a 1-byte prefix.
		    MinimumMaximumMessageSize = StaticHeaderLength + 10;
		}

		/// <summary>
		/// A null buffer is ignored rather than rejected.
		/// </summary>
		internal void SetMessageType(ByteBuffer buffer, byte type) {
			if (buffer != null) {
				buffer.Put(MessageTypePosition, type);
			}
		}

		/// <summary>
		/// Returns null only for a null buffer; otherwise the byte at the type position.
		/// </summary>
		internal byte? GetMessageType(ByteBuffer buffer) {
			if (buffer != null) {
				return buffer.Get(MessageTypePosition);
			}

			return null;
		}

		internal void SetMessageEncoding(ByteBuffer buffer, byte encoding) {
			if (buffer != null) {
				buffer.Put(MessageEncodingPosition, encoding);
			}
		}

		internal byte? GetMessageEncoding(ByteBuffer buffer) {
			if (buffer != null) {
				return buffer.Get(MessageEncodingPosition);
			}

			return null;
		}
	}


    /// <summary>
    /// Handles messages that carry up to 128 bytes (message length +1 byte).
    /// </summary>
    class MessageHandler1 : MessageHandler
    {
        /// <summary>
        /// Construct message handler that handles messages with a sixe of 127 bytes
        /// </summary>
        public MessageHandler1() : base(1)
        {
        }

        internal override void SetMessageLength(ByteBuffer buffer, int length)
        {
            if (buffer != null)
            {
                // A 1-byte signed prefix tops out at 127, so longer lengths are refused before the
                // cast would wrap.
                if (length > 127)
                {
                    throw new DiffusionMessageException("Message length size of 1 cannot accommodate message of length: " + length);
                }

                // Negative lengths are not checked and are stored as their low byte.
                buffer.Put(0, (sbyte)length);
            }
        }

        internal override int? GetMessageLength(ByteBuffer buffer)
        {
            if (buffer != null)
            {
                return buffer.Get(0);
            }

            return null;
        }

        internal override int GetMaximumMaximumMessageSize()
        {
            return 127;
        }
    }


    /// <summary>
    /// Handles messages that carry up to 32,768 bytes (message length size +1 byte)
    /// </summary>
    class MessageHandler2 : MessageHandler
    {
        /// <summary>
        /// Construct message handler that handles messages with a sixe of 32,767 bytes
        /// </summary>
        public MessageHandler2() : base(2)
        {
        }

        internal override void SetMessageLength(ByteBuffer buffer, int length)
        {
            if (buffer != null)
            {
                // A signed 16-bit prefix tops out at 32767.
                if (length > 32767)
                {
                    throw new DiffusionMessageException("Message length size of 2 cannot accommodate message of length: " + length);
                }

                buffer.Put(0, (short)length);
            }
        }

        internal override int? GetMessageLength(ByteBuffer buffer)
        {
            if (buffer != null)
            {
                return buffer.GetInt16(0);
            }

            return null;
        }

        internal override int GetMaximumMaximumMessageSize()
        {
            return 32767;
        }
    }

    /// <summary>
    /// Handles messages that carry up to 2,147,483,648 bytes, total message length = length +6 bytes
    /// </summary>
    class MessageHandler4 : MessageHandler
    {
        /// <summary>
        /// Construct message handler that handles messages with a size of up to 2,147,483,648 bytes
        /// </summary>
        public MessageHandler4() : base(4)
        {
        }

        internal override void SetMessageLength(ByteBuffer buffer, int length)
        {
            if (buffer != null)
            {
                // No range check is needed because any int fits the 4-byte prefix.
                buffer.Put(0, length);
            }
        }

        internal override int? GetMessageLength(ByteBuffer buffer)
        {
            if (buffer != null)
            {
                return buffer.GetInt32(0);
            }

            return null;
        }

        internal override int GetMaximumMaximumMessageSize()
        {
            return Int32.MaxValue;
        }
    }
}
