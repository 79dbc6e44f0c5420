/*
 * Declares the pluggable contracts for zip archive handling: storage that supplies temporary and
 * final streams during an update, static and per-entry dynamic data sources, a factory that builds
 * file and directory entries, and tagged extra data with its internal factory.
 */
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
    public interface IArchiveStorage
    {
        /// <summary>
        /// Safe and Direct select between the temporary-copy methods and OpenForDirectUpdate.
        /// </summary>
        FileUpdateMode UpdateMode
        {
            get;
        }

        Stream GetTemporaryOutput();

        Stream ConvertTemporaryToFinal();

        Stream MakeTemporaryCopy(Stream stream);

        Stream OpenForDirectUpdate(Stream stream);

        void Dispose();
    }

    public interface IDynamicDataSource
    {
        Stream GetSource(ZipEntry entry, string name);
    }

    public interface IEntryFactory
    {
        ZipEntry MakeFileEntry(string fileName);

        ZipEntry MakeFileEntry(string fileName, bool useFileSystem);

        ZipEntry MakeDirectoryEntry(string directoryName);

        ZipEntry MakeDirectoryEntry(string directoryName, bool useFileSystem);

        ICSharpCode.SharpZipLib.Core.INameTransform NameTransform
        {
            get;
            set;
        }
    }

    public interface IStaticDataSource
    {
        Stream GetSource();
    }

    public interface ITaggedData
    {
        short TagID
        {
            get;
        }

        /// <summary>
        /// Takes count bytes starting at offset, so a slice of a larger array can be passed without
        /// copying it first.
        /// </summary>
        void SetData(byte[] data, int offset, int count);

        byte[] GetData();
    }

    internal interface ITaggedDataFactory
    {
        ITaggedData Create(short tag, byte[] data, int offset, int count);
    }
}
