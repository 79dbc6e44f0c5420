/*
 * Base64-decodes a message body and stamps the result with BASE64REQUESTED. The decoded bytes
 * become OutputBuffer, and their count is the returned length.
 */
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{

	public class MessageBase64Decoder : MessageConverter
	{
		public MessageBase64Decoder() : base(MessageEncodingType.BASE64REQUESTED)
		{
		}
		protected override int DoConvert(byte[] data)
		{
			byte[] result = Base64.DecodeAsBytes(data);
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
