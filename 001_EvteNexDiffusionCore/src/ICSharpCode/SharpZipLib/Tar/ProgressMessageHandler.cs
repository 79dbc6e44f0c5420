namespace ICSharpCode.SharpZipLib.Tar
{
	/// <summary>
	/// This delegate is provided to allow display of 'progress' during long running tar operations.
	/// One instance can be passed to a <see cref="TarArchive">Tar archive</see> prior to an extract
	/// or create operation.
	/// </summary>
	public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
