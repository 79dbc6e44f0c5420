using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.Win32.SafeHandles;
using EvteNex.DiffusionCore.LongPath.Interop;

namespace EvteNex.DiffusionCore.LongPath {
  /// <summary>
  /// Exposes static methods for creating, copying, deleting, moving, and opening of files. 
  /// Supporting paths longer then 260 characters and up to approximately 32,000 characters.
  /// </summary>	
  public static class LongPathFile {
    #region Methods

    /// <summary>Determines whether the specified file exists.</summary>
    /// <param name="path">The file to check. Can be up to approximately 32000 characters in length.</param>
    /// <returns>True if the caller has the required permissions and path contains the name of an existing file; otherwise, false. 
    /// This method also returns false if path is a null reference (Nothing in Visual Basic), an invalid path, or a zero-length string. 
    /// If the caller does not have sufficient permissions to read the specified file, no exception is thrown and the method returns false 
    /// regardless of the existence of path.</returns>
    /// <PermissionSet>
    /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, 
    /// 		              PublicKeyToken=b77a5c561934e089" version="1" Read="true" PathDiscovery="*AllFiles*" />
    /// </PermissionSet>
    public static bool Exists(string path) {
      // The shared check reports files and directories alike, so the isdir test is what makes this
      // return false for a directory.
      bool isdir;
      return LongPathCommon.Exists(path, out isdir) && !isdir;
    }

    /// <summary>Deletes the specified file.</summary>
    /// <param name="path">The file to delete. Can be up to approximately 32000 characters in length.</param>
    /// <PermissionSet>
    /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, 
    /// 		              PublicKeyToken=b77a5c561934e089" version="1" Write="true" PathDiscovery="*AllFiles*" />
    /// </PermissionSet>
    public static void Delete(string path) {
      // The native call receives the path produced by NormalizeLongPath, not the caller's raw
      // string.
      string longPath = LongPathCommon.NormalizeLongPath(path);
      // DeleteFile reports failure by returning false. The last Win32 error is turned into an
      // exception, so a missing or locked file raises instead of passing silently.
      if (!NativeMethods.DeleteFile(longPath))
        throw LongPathCommon.GetExceptionFromLastWin32Error();
    }

    /// <summary>Moves a file or a directory and its contents to a new location.</summary>
    /// <remarks>An exception occur if attempts to move a file in a manner that would result in data loss.</remarks>
    /// <param name="sourcePath">The path of the file or directory to move. Can be up to approximately 32000 characters in length.</param>
    /// <param name="destinationPath">The path to move sourcePath to. Can be up to approximately 32000 characters in length.</param>
    /// <exception cref="System.IO.IOException">An attempt was made to overwrite an existing file. This is not allowed to prevent data loss.</exception>
    /// <PermissionSet>
    /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, 
    /// 		              PublicKeyToken=b77a5c561934e089" version="1" Write="*AllFiles*" PathDiscovery="*AllFiles*" />
    /// </PermissionSet>
    public static void Move(string sourcePath, string destinationPath) {
      // Each path is normalized with its own parameter name, so a rejected argument can be told
      // apart from the other.
      string normalizedSourcePath = LongPathCommon.NormalizeLongPath(sourcePath, "sourcePath");
      string normalizedDestinationPath = LongPathCommon.NormalizeLongPath(destinationPath, "destinationPath");
      // MoveFile does not replace an existing destination. That refusal is the source of the
      // IOException described above.
      if (!NativeMethods.MoveFile(normalizedSourcePath, normalizedDestinationPath))
        throw LongPathCommon.GetExceptionFromLastWin32Error();
    }

    /// <summary>Copies an existing file to a new location.</summary>
    /// <remarks>An exception occur if destinationPath is copied in to sourcePath and sourcePath is overwrited.</remarks>
    /// <param name="sourcePath">The file to copy. Can be up to approximately 32000 characters in length.</param>
    /// <param name="destinationPath">The name of the destination file. Can be up to approximately 32000 characters in length.</param>
    /// <param name="overwrite">true if the destination file can be overwritten; otherwise, false.</param>
    /// <exception cref="System.IO.IOException">An attempt was made to overwrite an existing file. This is not allowed to prevent data loss.</exception>
    /// <PermissionSet>
    /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, 
    /// 		              PublicKeyToken=b77a5c561934e089" version="1" Write="*AllFiles*" PathDiscovery="*AllFiles*" />
    /// </PermissionSet>
    public static void Copy(string sourcePath, string destinationPath, bool overwrite) {
      string normalizedSourcePath = LongPathCommon.NormalizeLongPath(sourcePath, "sourcePath");
      string normalizedDestinationPath = LongPathCommon.NormalizeLongPath(destinationPath, "destinationPath");
      // CopyFile takes a fail-if-exists flag, which is the inverse of overwrite. overwrite=false
      // passes true, so an existing destination makes the copy fail.
      if (!NativeMethods.CopyFile(normalizedSourcePath, normalizedDestinationPath, !overwrite))
        throw LongPathCommon.GetExceptionFromLastWin32Error();
    }

    /// <summary>Opens a System.IO.FileStream on the specified path, having the specified mode with access share.</summary>
    /// <remarks>The default available share is <see cref="System.IO.FileShare.None"/>.</remarks>
    /// <param name="path">The file to open. Can be up to approximately 32000 characters in length.</param>
    /// <param name="mode">A <see cref="System.IO.FileMode"/> value that specifies whether a file
    /// is created if one does not exist, and determines whether the contents of existing files are retained or overwritten.</param>
    /// <param name="access">A <see cref="System.IO.FileAccess"/> value that specifies the operations that can 
    /// be performed on the file.</param>
    /// <returns>A <see cref="System.IO.FileStream"/> object that provides a stream on the specified path,
    /// with the specified mode and access.</returns>
    public static FileStream Open(string path, FileMode mode, FileAccess access) {
      // Uses no sharing, buffer size 0 and no options. The full overload turns the 0 into 1024.
      return Open(path, mode, access, FileShare.None, 0, FileOptions.None);
    }

    /// <summary>Opens a System.IO.FileStream on the specified path, having the specified mode with access share.</summary>
    /// <param name="path">The file to open. Can be up to approximately 32000 characters in length.</param>
    /// <param name="mode">A <see cref="System.IO.FileMode"/> value that specifies whether a file
    /// is created if one does not exist, and determines whether the contents of existing files are retained or overwritten.</param>
    /// <param name="access">A <see cref="System.IO.FileAccess"/> value that specifies the operations that can 
    /// be performed on the file.</param>
    /// <param name="share">
    /// The share mode of the file.
    /// </param>
    /// <returns>A <see cref="System.IO.FileStream"/> object that provides a stream on the specified path,
    /// with the specified mode and access.</returns>
    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) {
      // Same defaults as above, except the caller chooses the share mode.
      return Open(path, mode, access, share, 0, FileOptions.None);
    }

    /// <summary>Opens a System.IO.FileStream on the specified path, having the specified mode with access share.</summary>
    /// <param name="path">The file to open. Can be up to approximately 32000 characters in length.</param>
    /// <param name="mode">A <see cref="System.IO.FileMode"/> value that specifies whether a file
    /// is created if one does not exist, and determines whether the contents of existing files are retained or overwritten.</param>
    /// <param name="access">A <see cref="System.IO.FileAccess"/> value that specifies the operations that can 
    /// be performed on the file.</param>
    /// <param name="share">
    /// The share mode of the file.
    /// </param>
    /// <param name="bufferSize">The size, in bytes, of the buffer.</param>
    /// <param name="options">Specifies additional options for the stream.</param>
    /// <returns>A <see cref="System.IO.FileStream"/> object that provides a stream on the specified path,
    ///	with the specified mode and access.</returns>
    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options) {
      // Zero means "use the default", which is 1024 bytes. A negative size is passed on to
      // FileStream, which rejects it.
      if (bufferSize == 0)
        bufferSize = 1024;

      string normalizedPath = LongPathCommon.NormalizeLongPath(path);

      try {
        // GetFileHandle throws on an invalid handle, so the FileStream below is never built over
        // one.
        SafeFileHandle hFile = GetFileHandle(normalizedPath, mode, access, share, options);

        // Append was opened as OpenOrCreate, which leaves the position at the start. Here it is
        // moved to the end of the file, before the FileStream below takes its position from the
        // handle.
        if (mode == FileMode.Append) {
          // Jump to the end of the file.

          IntPtr ptrToNewPos = IntPtr.Zero;
          if (!hFile.IsInvalid)
            NativeMethods.SetFilePointer(hFile, 0, ref ptrToNewPos, NativeMethods.EMoveMethod.End);
        }

        // The isAsync flag is taken from the same options value that was passed to CreateFile, so
        // the stream and the handle agree.
        FileStream stream =
          new FileStream(hFile, access, bufferSize, (options & FileOptions.Asynchronous) == FileOptions.Asynchronous);

        return stream;
      }
      catch (Exception) {
        throw;
      }
    }

    private static SafeFileHandle GetFileHandle(string normalizedPath, FileMode mode, FileAccess access, FileShare share, FileOptions options) {
      NativeMethods.EFileAccess underlyingAccess = GetUnderlyingAccess(access);

      // CreateFile has no append disposition. The other FileMode values equal the Win32 creation
      // dispositions (CreateNew=1 through Truncate=5), so they are cast directly.
      FileMode creationMode = mode == FileMode.Append ? FileMode.OpenOrCreate : mode;

      // FileShare and FileOptions are passed as raw numbers. The FileShare Read, Write and Delete
      // bits equal the Win32 share flags.
      SafeFileHandle hFile =
        NativeMethods.CreateFile(normalizedPath, underlyingAccess, (uint) share, IntPtr.Zero, (uint) creationMode, (uint) options, IntPtr.Zero);

      if (hFile.IsInvalid) {
        throw LongPathCommon.GetExceptionFromLastWin32Error();
      }

      return hFile;
    }

    private static NativeMethods.EFileAccess GetUnderlyingAccess(FileAccess access) {
      // FileAccess is mapped to generic access rights, and ReadWrite requests both.
      switch (access) {
        case FileAccess.Read:
          return NativeMethods.EFileAccess.GenericRead;
        case FileAccess.Write:
          return NativeMethods.EFileAccess.GenericWrite;
        case FileAccess.ReadWrite:
          return NativeMethods.EFileAccess.GenericRead | NativeMethods.EFileAccess.GenericWrite;
        default:
          // Any other value, such as an integer cast to FileAccess, is rejected before CreateFile
          // is called.
          throw new ArgumentOutOfRangeException("access");
      }
    }

    #endregion
  }
}
