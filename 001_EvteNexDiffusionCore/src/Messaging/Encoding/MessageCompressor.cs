/*
 * Deflates a message body into a buffer preallocated at the maximum message size. When compression
 * does not shrink the body, it returns -1, so MessageConverter.Convert returns null. For example,
 * a 100-byte body that deflates to 100 bytes or more gives -1.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	public class MessageCompressor : MessageConverter
	{
		private readonly Deflater theDeflater;

		public MessageCompressor()
			: base(MessageEncodingType.COMPRESSED)
		{
			OutputBuffer = new byte[APIProperties.GetMaximumMessageSize()];
			theDeflater = new Deflater();
		}

		protected override int DoConvert(byte[] data)
		{
			theDeflater.SetInput(data);
			theDeflater.Finish();
			int outputLength = theDeflater.Deflate(OutputBuffer);

			if (outputLength >= data.Length)
			{
				return -1;
			}
			return outputLength;
		}

		protected override void Reset()
		{
			try
			{
				// Readies the Deflater for the next message. MessageConverter calls this after
				// every conversion.
				theDeflater.Reset();
			}
			catch (System.Exception)
			{
				// do nothing
			}
		}
	}
}
