using System;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// FileFilter is a Predicate for file system names.
	/// It is used by file scanning methods.
	/// </summary>
	public interface IScanFilter
	{
		/// <summary>
		/// Test a name to see if it 'matches'.
		/// </summary>
		/// <param name="name">The name to test.</param>
		/// <returns>Returns true if the name matches; otherwise false.</returns>
		bool IsMatch(string name);
	}

	/// <summary>
	/// Event handler for <see cref="FileSystemScanner.ProcessFile">processing file events</see>.
	/// If an exception is passed to the delegate then scanning will stop immediately.
	/// </summary>
	/// <param name="sender">The sender of the event.</param>
	/// <param name="e">The event arguments.</param>
	public delegate void ProcessFileHandler(object sender, ScanEventArgs e);

	/// <summary>
	/// Event handler for <see cref="FileSystemScanner.CompletedFile"/>.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">The <see cref="ScanEventArgs"/> instance containing event data.</param>
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);

	/// <summary>
	/// Event handler for <see cref="FileSystemScanner.ProcessDirectory"/>.
	/// </summary>
	public delegate void ProcessDirectoryHandler(object sender, DirectoryEventArgs e);
}
