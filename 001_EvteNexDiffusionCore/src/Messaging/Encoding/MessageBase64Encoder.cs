/*
 * Base64-encodes a message body and stamps the result with BASE64APPLIED. The encoded bytes become
 * OutputBuffer, and their count is the returned length.
 */
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{

	public class MessageBase64Encoder : MessageConverter
	{
		public MessageBase64Encoder() : base(MessageEncodingType.BASE64APPLIED)
		{
		}
		protected override int DoConvert(byte[] data)
		{
			byte[] result = Base64.EncodeAsBytes(data);
			OutputBuffer = result;
			return result.Length;
		}

		protected override void Reset()
		{
			// Drops the reference to the result after each conversion.
			OutputBuffer = null;
		}
	}
}
