/*
 * Inflates a compressed message body into a buffer sized to the maximum message size and stamps
 * the result with COMPRESSREQUESTED. The returned count is the number of inflated bytes.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Messaging.Encoding
{
	public class MessageDecompressor : MessageConverter
	{
		private readonly Inflater theInflater;

		public MessageDecompressor() : base(MessageEncodingType.COMPRESSREQUESTED)
		{
			OutputBuffer = new byte[APIProperties.GetMaximumMessageSize()];
			theInflater = new Inflater();
		}

		protected override int DoConvert(byte[] data)
		{
			theInflater.SetInput(data);
			try
			{
				int count = theInflater.Inflate(OutputBuffer);
				// A completely full buffer alone doesn't show whether the data fit, so a one-byte
				// probe inflate checks for leftover output. For example, with a maximum of 1000,
				// if 1000 bytes are inflated and more remain, the probe returns 1 and the message
				// is rejected.
				if (count == OutputBuffer.Length && theInflater.Inflate(new byte[1]) > 0)
				{
					throw new System.IO.InvalidDataException("Inflated output exceeds the output buffer");
				}
				return count;
			}
			catch (System.Exception e)
			{
				// Any failure, including the overflow above, surfaces as a
				// DiffusionMessageException.
				throw new DiffusionMessageException("Maximum message size is not large enough to handle inflated message", e);
			}
		}

		protected override void Reset()
		{
			try
			{
				theInflater.Reset();
			}
			catch (System.Exception)
			{
				// do nothing
			}
		}
	}
}
