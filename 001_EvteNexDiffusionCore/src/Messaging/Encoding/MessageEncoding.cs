using System;
using System.Threading;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	/**
	 * MessageEncoding is used to determine and invoke the correct operation on the contents of the input buffer 
	 * to produce a new byte buffer.
	 */
	public static class MessageEncoding
	{

		// We're using a ThreadLocal to manage our instances of a converter object
		// because they store properties that are *specific to given invocations* of
		// a conversion.  For example, consider the Messsage Compressor. Depending
		// on the input, the result may vary in size - thus we must have a buffer
		// that corresponds to the specific invocation. We can overcome this problem
		// by having once instance per thread.
		private static readonly ThreadLocal<MessageConverter> theCompressors =
			new ThreadLocal<MessageConverter>(() => new MessageCompressor());

		/// <summary>
		/// Each converter kind gets one instance per thread because converters hold per-call state
		/// in OutputBuffer and their deflater or inflater.
		/// </summary>
		private static readonly ThreadLocal<MessageConverter> theDecompressors =
			new ThreadLocal<MessageConverter>(() => new MessageDecompressor());

		private static readonly ThreadLocal<MessageConverter> theEncrypters =
			new ThreadLocal<MessageConverter>(() => new MessageEncrypter());

		private static readonly ThreadLocal<MessageConverter> theDecrypters =
			new ThreadLocal<MessageConverter>(() => new MessageDecrypter());

		private static readonly ThreadLocal<MessageConverter> theBase64Encoders =
			new ThreadLocal<MessageConverter>(() => new MessageBase64Encoder());

		private static readonly ThreadLocal<MessageConverter> theBase64Decoders =
			new ThreadLocal<MessageConverter>(() => new MessageBase64Decoder());

		/// <summary>
		/// Returns null when the encoding byte requests no encoding; the compressor may also return
		/// null when compression would not shrink the body.
		/// </summary>
		public static ByteBuffer Encode(ByteBuffer decodedBuffer, int headerLength)
		{
			MessageEncodingType encoding = (MessageEncodingType)MessageUtils.GetMessageEncoding(decodedBuffer);
			if (ByteEncoding.IsNoEncoding((byte)encoding))
			{
				return null;
			}
			// Only the "requested" encodings are valid here; any other value is taken to mean the
			// message is already encoded and throws.
			switch (encoding)
			{
				case MessageEncodingType.COMPRESSREQUESTED:
					return theCompressors.Value.Convert(decodedBuffer, headerLength);

				case MessageEncodingType.CRYPTOREQUESTED:
					return theEncrypters.Value.Convert(decodedBuffer, headerLength);

				case MessageEncodingType.BASE64REQUESTED:
					return theBase64Encoders.Value.Convert(decodedBuffer, headerLength);

				default:
					throw new DiffusionMessageException("Message already encoded.");
			}
		}

		/// <summary>
		/// Only the "applied" encodings can be decoded; anything else throws, including an
		/// unencoded message.
		/// </summary>
		public static ByteBuffer Decode(ByteBuffer encodedBuffer, int headerLength)
		{
			MessageEncodingType encoding = (MessageEncodingType)MessageUtils.GetMessageEncoding(encodedBuffer);
			switch (encoding)
			{
				case MessageEncodingType.COMPRESSED:
					return theDecompressors.Value.Convert(encodedBuffer, headerLength);

				case MessageEncodingType.ENCRYPTED:
					return theDecrypters.Value.Convert(encodedBuffer, headerLength);

				case MessageEncodingType.BASE64APPLIED:
					return theBase64Decoders.Value.Convert(encodedBuffer, headerLength);

				default:
					throw new DiffusionMessageException("Message not encoded.");
			}
		}
	}
}
