using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using EvteNex.DiffusionCore.LongPath.Interop;

namespace EvteNex.DiffusionCore.LongPath {
  /// <summary>
  /// Path normalisation, existence checks and Win32 error translation shared by the long path
  /// classes. Windows only.
  /// </summary>
  internal static class LongPathCommon {
    private const string LongPathPrefix = @"\\?\";
    private const string UncLongPathPrefix = @"\\?\UNC\";

    /// <summary>Longest full path accepted, in characters. Windows stops at about 32,767.</summary>
    private const int MaxLongPath = 32000;

    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_PATH_NOT_FOUND = 3;
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_INVALID_DRIVE = 15;
    private const int ERROR_FILENAME_EXCED_RANGE = 206;

    internal static string NormalizeLongPath(string path) {
      return NormalizeLongPath(path, "path");
    }

    /// <summary>
    /// Makes the path absolute with GetFullPathName, then adds the \\?\ prefix (\\?\UNC\ for a
    /// \\server\share path), which lifts the 260-character limit and stops Windows from
    /// normalising the path again. A path that already has the prefix keeps it.
    /// </summary>
    /// <exception cref="ArgumentNullException">path is null; parameterName names it.</exception>
    /// <exception cref="ArgumentException">path is empty; parameterName names it.</exception>
    /// <exception cref="PathTooLongException">The full path is longer than 32000 characters.</exception>
    internal static string NormalizeLongPath(string path, string parameterName) {
      if (path == null)
        throw new ArgumentNullException(parameterName);
      if (path.Length == 0)
        throw new ArgumentException("The path is empty.", parameterName);

      StringBuilder buffer = new StringBuilder(path.Length + 1);
      uint length;
      // A result larger than the buffer is the size needed, so the call is repeated with that size.
      while ((length = NativeMethods.GetFullPathName(path, (uint) buffer.Capacity, buffer, IntPtr.Zero)) > buffer.Capacity)
        buffer.Capacity = (int) length;
      if (length == 0)
        throw GetExceptionFromLastWin32Error();
      if (length > MaxLongPath)
        throw new PathTooLongException("The path is longer than " + MaxLongPath + " characters.");

      string fullPath = buffer.ToString();
      if (fullPath.StartsWith(LongPathPrefix, StringComparison.Ordinal))
        return fullPath;
      if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        return UncLongPathPrefix + fullPath.Substring(2);
      return LongPathPrefix + fullPath;
    }

    /// <summary>
    /// Reports whether the path names an existing file or directory, and which. Never throws: a
    /// null, empty or invalid path, or one the caller may not read, gives false.
    /// </summary>
    internal static bool Exists(string path, out bool isDirectory) {
      isDirectory = false;
      string normalizedPath;
      try {
        normalizedPath = NormalizeLongPath(path);
      }
      catch (ArgumentException) {
        return false;
      }
      catch (IOException) {
        return false;
      }
      catch (UnauthorizedAccessException) {
        return false;
      }

      uint attributes = NativeMethods.GetFileAttributes(normalizedPath);
      if (attributes == NativeMethods.INVALID_FILE_ATTRIBUTES)
        return false;
      isDirectory = (attributes & NativeMethods.FILE_ATTRIBUTE_DIRECTORY) != 0;
      return true;
    }

    /// <summary>
    /// Builds the exception matching the last Win32 error, carrying the system's message. Call it
    /// straight after the failing native call, before anything else can replace the last error.
    /// Errors without a closer match, such as an existing destination, give an IOException whose
    /// HResult holds the error.
    /// </summary>
    internal static Exception GetExceptionFromLastWin32Error() {
      int errorCode = Marshal.GetLastWin32Error();
      string message = new Win32Exception(errorCode).Message;
      switch (errorCode) {
        case ERROR_FILE_NOT_FOUND:
          return new FileNotFoundException(message);
        case ERROR_PATH_NOT_FOUND:
          return new DirectoryNotFoundException(message);
        case ERROR_ACCESS_DENIED:
          return new UnauthorizedAccessException(message);
        case ERROR_INVALID_DRIVE:
          return new DriveNotFoundException(message);
        case ERROR_FILENAME_EXCED_RANGE:
          return new PathTooLongException(message);
        default:
          // HRESULT_FROM_WIN32: facility 7 with the failure bit set.
          return new IOException(message, unchecked((int) 0x80070000 | errorCode));
      }
    }
  }
}
