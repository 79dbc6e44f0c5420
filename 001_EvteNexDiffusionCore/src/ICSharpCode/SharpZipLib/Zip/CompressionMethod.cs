namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines known values for the <see cref="ZipEntry.CompressionMethod">Compression method</see> entry value.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// The entry is simply stored (i.e. not compressed) in the zip archive
		/// </summary>
		Stored = 0,
		/// <summary>
		/// The entry is Deflated valid with Zip specification 1.9
		/// </summary>
		/// <seealso cref="ICSharpCode.SharpZipLib.Zip.Compression.Deflater"/>
		Deflated = 8,
		/// <summary>
		/// The entry is Deflated using Zip64 specification valid for Zip specification 4.15 and greater
		/// </summary>
		Deflate64 = 9,
		/// <summary>
		/// The entry is BZip2 compressed valid with Zip specification 6.3
		/// </summary>
		BZip2 = 11,

		/// <summary>
		/// WinZip special for AES encryption, Now defunct
		/// </summary>
		WinZipAES = 99,
	}
}
