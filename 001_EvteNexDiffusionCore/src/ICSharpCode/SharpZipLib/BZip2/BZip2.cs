using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.BZip2
{
    
    /// <summary>
    /// Static helpers that copy a whole stream through SharpZipLib one byte at a time.
    /// </summary>
    public sealed class BZip2
    {
        /// <summary>
		/// Decompress the <paramref name="inStream">input</paramref> writing
		/// uncompressed data to the <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream containing data to decompress.</param>
		/// <param name="outStream">The output stream to receive the decompressed data.</param>
		public static void Decompress(Stream inStream, Stream outStream)
		{
			if ( inStream == null ) {
				throw new ArgumentNullException("inStream");
			}
			
			if ( outStream == null ) {
				throw new ArgumentNullException("outStream");
			}

			// outStream is disposed on return, so callers cannot write to it afterwards. A
			// MemoryStream's ToArray still works after disposal.
			using ( outStream ) {
				using ( Stream inputStream  = new BZip2InputStream(inStream) ) {
					int bufferByte  = inputStream.ReadByte();

					while ( bufferByte != -1 ) {
						outStream.WriteByte(( byte )bufferByte);
						bufferByte = inputStream.ReadByte();
					}
				}
			}
		}

		/// <summary>
		/// Compress the <paramref name="inStream">input stream</paramref> sending
		/// result data to <paramref name="outStream"/>
		/// </summary>
		/// <param name="inStream">The readable stream to compress.</param>
		/// <param name="outStream">The output stream to receive the compressed data.</param>
		/// <param name="blockSize">Block size for compression.</param>
		public static void Compress(Stream inStream, Stream outStream, int blockSize)
		{
			if ( inStream == null ) {
				throw new ArgumentNullException("inStream");
			}
			
			if ( outStream == null ) {
				throw new ArgumentNullException("outStream");
			}
			
			// inStream is disposed here. Disposing outputStream writes the final block, so the
			// compressed data is complete only after this using block ends.
			using ( inStream ) {
				using ( Stream outputStream = new BZip2OutputStream(outStream, blockSize) ) {
					int b = inStream.ReadByte();
					
					while ( b != -1 ) {
						outputStream.WriteByte(( byte )b);
						b = inStream.ReadByte();
					}
				}
			}
		}

		/// <summary>
		/// The private constructor prevents instances; only the static methods are meant to be
		/// used.
		/// </summary>
		private BZip2()
		{
			
		}
    }
}
