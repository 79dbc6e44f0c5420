using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace EvteNex.DiffusionCore.LongPath.Interop {
  /// <summary>
  /// The kernel32 functions behind LongPathFile and LongPathCommon. Functions taking strings use
  /// CharSet.Unicode, so they bind to the wide (W) forms, the only ones that accept \\?\ paths.
  /// SetLastError lets Marshal.GetLastWin32Error report why a call failed. Windows only.
  /// </summary>
  internal static class NativeMethods {
    /// <summary>GetFileAttributes returns this when the path cannot be found or read.</summary>
    internal const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;

    internal const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

    /// <summary>The generic access rights passed as dwDesiredAccess to CreateFile.</summary>
    [Flags]
    internal enum EFileAccess : uint {
      GenericRead = 0x80000000,
      GenericWrite = 0x40000000
    }

    /// <summary>Values match FILE_BEGIN, FILE_CURRENT and FILE_END as passed in dwMoveMethod.</summary>
    internal enum EMoveMethod : uint {
      Begin = 0,
      Current = 1,
      End = 2
    }

    /// <summary>Returns an invalid handle on failure.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
      string lpFileName,
      EFileAccess dwDesiredAccess,
      uint dwShareMode,
      IntPtr lpSecurityAttributes,
      uint dwCreationDisposition,
      uint dwFlagsAndAttributes,
      IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteFile(string lpFileName);

    /// <summary>Fails if lpNewFileName already exists.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CopyFile(
      string lpExistingFileName,
      string lpNewFileName,
      [MarshalAs(UnmanagedType.Bool)] bool bFailIfExists);

    /// <summary>
    /// lpDistanceToMoveHigh points to a 32-bit LONG. It is declared ref IntPtr because that is what
    /// LongPathFile passes: the native side reads and writes only the low four bytes, which on
    /// little-endian Windows is the start of the zeroed IntPtr. Returns INVALID_SET_FILE_POINTER
    /// (0xFFFFFFFF) on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint SetFilePointer(
      SafeFileHandle hFile,
      int lDistanceToMove,
      ref IntPtr lpDistanceToMoveHigh,
      EMoveMethod dwMoveMethod);

    /// <summary>Returns INVALID_FILE_ATTRIBUTES on failure.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetFileAttributes(string lpFileName);

    /// <summary>
    /// Returns the length written, without the terminating null; 0 on failure; or, when
    /// nBufferLength is too small, the size needed including the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetFullPathName(
      string lpFileName,
      uint nBufferLength,
      StringBuilder lpBuffer,
      IntPtr lpFilePart);
  }
}
