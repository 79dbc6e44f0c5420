/*
 * Opens files through the Win32 CreateFileW call rather than the FileStream path APIs, then wraps
 * the returned handle in a FileStream. Open turns the .NET FileMode, FileAccess and FileShare
 * values into Win32 flags through GetMode, GetAccess and GetShare, prefixes the path with the
 * extended-length form, calls CreateFileW, checks the last Win32 error and, for Append, moves the
 * file pointer to the end. Failures become exceptions whose text comes from GetSystemMessage,
 * which asks the system for an error code's message through FormatMessage and frees the buffer
 * with LocalFree. The shorter Open overloads, OpenRead and OpenWrite only fill in defaults.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Win32 {
    public class Win32File {

        /// <summary>
        /// CreateFileW sets this last error while still succeeding when CREATE_ALWAYS or
        /// OPEN_ALWAYS finds an existing file, so Open must not treat it as a failure for those
        /// modes.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// Values are passed unchanged as SetFilePointer's move method: offset from the start, from
        /// the current position or from the end.
        /// </summary>
        public enum EMoveMethod : uint {
            Begin = 0,
            Current = 1,
            End = 2
        }

        #region Internal fields
        /// <summary>
        /// Marked as flags so GetSystemMessage can OR several options into one dwFlags argument.
        /// </summary>
        [Flags]
        private enum FormatMessageFlags : uint {
            FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100,
            FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200,
            FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000,
            FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000,
            FORMAT_MESSAGE_FROM_HMODULE = 0x00000800,
            FORMAT_MESSAGE_FROM_STRING = 0x00000400
        }

        private const uint FILE_BEGIN = 0,
            FILE_CURRENT = 1,
            FILE_END = 2;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_EXECUTE = 0x20000000;
        private const uint GENERIC_ALL = 0x10000000;
        private const uint FILE_APPEND_DATA = 0x00000004;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_SHARE_DELETE = 0x00000004;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        /// <summary>
        /// Creation dispositions handed to CreateFileW by GetMode.
        /// </summary>
        private const uint CREATE_NEW = 1,
                            CREATE_ALWAYS = 2,
                            OPEN_EXISTING = 3,
                            OPEN_ALWAYS = 4,
                            TRUNCATE_EXISTING = 5;

        #endregion
        #region Win32 Imports

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read CreateFileW's error code afterwards;
        /// the Unicode charset is needed because the extended-length path prefix works only with
        /// the wide-character call; the SafeFileHandle result closes the handle when it is
        /// released.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
              string lpFileName,                    // LPCWSTR file name
              uint dwDesiredAccess,                 // DWORD access mode
              uint dwShareMode,                     // DWORD share mode
              IntPtr lpSecurityAttributes,          // LPSECURITY_ATTRIBUTES security descriptor
              uint dwCreationDisposition,           // DWORD how to create
              uint dwFlagsAndAttributes,            // DWORD file attributes
              IntPtr hTemplateFile                  // HANDLE file with attributes to copy
            );

        /// <summary>
        /// Takes a pointer to the high 32 bits of the distance, so a 64-bit offset is split into
        /// two halves; calling it needs an unsafe context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "SetFilePointer", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        unsafe private static extern UInt32 SetFilePointer(
            [System.Runtime.InteropServices.InAttribute] Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            [System.Runtime.InteropServices.InAttribute] Int32 lDistanceToMove,
            [System.Runtime.InteropServices.OutAttribute] Int32* lpDistanceToMoveHigh,
            [System.Runtime.InteropServices.InAttribute] EMoveMethod dwMoveMethod);

        // Overloaded version of SetFilePointer that allows passing a NULL value to lpDistanceToMoveHigh
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "SetFilePointer", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern UInt32 SetFilePointer(
                [System.Runtime.InteropServices.InAttribute] Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
                [System.Runtime.InteropServices.InAttribute] Int32 lDistanceToMove,
                ref IntPtr lpDistanceToMoveHigh, // Nullptr
                [System.Runtime.InteropServices.InAttribute] EMoveMethod dwMoveMethod);

        /// <summary>
        /// Frees the buffer that FormatMessage allocates when FORMAT_MESSAGE_ALLOCATE_BUFFER is
        /// set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// No CharSet is given, so default ANSI marshaling binds the ANSI form of FormatMessage,
        /// which is why GetSystemMessage reads the result with PtrToStringAnsi; with the
        /// allocate-buffer flag, lpBuffer receives the address of a system-allocated buffer, hence
        /// ref IntPtr.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern int FormatMessage(
            FormatMessageFlags dwFlags,
            IntPtr lpSource,
            uint dwMessageId,
            uint dwLanguageId,
            ref IntPtr lpBuffer, // Pointer to memory address (memory allocated in the system)
            uint nSize,
            IntPtr Arguments);

        #endregion

        #region Public methods
        /// <summary>
        /// Defaults to read-write access with no sharing.
        /// </summary>
        public static System.IO.FileStream Open(string filepath, System.IO.FileMode mode) {
            return Open(filepath, mode, System.IO.FileAccess.ReadWrite);
        }
        public static System.IO.FileStream Open(string filepath, System.IO.FileMode mode, System.IO.FileAccess access) {
            return Open(filepath, mode, access, System.IO.FileShare.None);
        }
        public static System.IO.FileStream Open(string filepath, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share) {
            uint lMode = GetMode(mode);
            uint lAccess = GetAccess(access);
            uint lShare = GetShare(share);
            // For Append, the handle's rights are replaced by FILE_APPEND_DATA alone, whatever
            // access was asked for, while the FileStream below is still built with the caller's
            // access value.
            if (mode == System.IO.FileMode.Append) {
                lAccess = FILE_APPEND_DATA;
            }
            // UNC paths such as \\server\share\a.txt become \\?\UNC\server\share\a.txt, and other
            // paths get \\?\ prepended, so C:\a.txt becomes \\?\C:\a.txt; this form lifts the
            // usual path length limit but skips path normalization, so the path must be absolute
            // and use backslashes.
            if (filepath.StartsWith(@"\\")) {
                filepath = @"\\?\UNC\" + filepath.Substring(2, filepath.Length - 2);
            } else {
                filepath = @"\\?\" + filepath;
            }
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(filepath, lAccess, lShare, IntPtr.Zero, lMode, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

            // Read right after CreateFileW, before any other platform call can change the thread's
            // last error.
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // Error 183 is accepted only for Append, Create and OpenOrCreate, where an existing file
            // is expected. Any other nonzero error, or an invalid handle, throws.
            if ((error > 0 && (mode != System.IO.FileMode.Append && mode != System.IO.FileMode.Create && mode != System.IO.FileMode.OpenOrCreate || error != ERROR_ALREADY_EXISTS)) || handle.IsInvalid == true) {
                throw new Exception(string.Format("Error opening file.  Win32 Error: {0}, system message: {1}", error, GetSystemMessage(error)));
            }
            // The FileStream takes over the handle, so disposing the stream closes the file.
            System.IO.FileStream fs = new System.IO.FileStream(handle, access);

            if (mode == System.IO.FileMode.Append) {
                IntPtr mustBeZero = IntPtr.Zero;
                // Make sure the file pointer goes to the end of the file
                if (handle.IsInvalid == false) {
                    // mustBeZero supplies a high distance of zero, so the move is exactly 0 bytes
                    // from the end of the file.
                    SetFilePointer(handle, 0, ref mustBeZero, EMoveMethod.End);
                }
            }
            return fs;
        }

        /// <summary>
        /// Opens an existing file for reading and lets other openers read but not write; a missing
        /// file throws.
        /// </summary>
        public static System.IO.FileStream OpenRead(string filepath) {
            return Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        }

        /// <summary>
        /// Creates the file if it is absent, keeps existing contents without truncating them, and
        /// holds the file exclusively; writing starts at position 0.
        /// </summary>
        public static System.IO.FileStream OpenWrite(string filepath) {
            return Open(filepath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Returns the system's text for a Win32 error code; if FormatMessage fails or any
        /// exception occurs, a descriptive string is returned instead, so callers building
        /// exception messages do not get a second exception.
        /// </summary>
        public static string GetSystemMessage(int errorCode) {
            try {
                IntPtr lpMsgBuf = IntPtr.Zero;
                // Language id 0 lets the system pick the language, and nSize 0 is allowed because
                // the system sizes and allocates the buffer itself.
                int dwChars = FormatMessage(
                              FormatMessageFlags.FORMAT_MESSAGE_ALLOCATE_BUFFER |
                              FormatMessageFlags.FORMAT_MESSAGE_IGNORE_INSERTS |
                              FormatMessageFlags.FORMAT_MESSAGE_FROM_SYSTEM,
                              IntPtr.Zero,
                              (uint)errorCode,
                              0,
                              ref lpMsgBuf,
                              0,
                              IntPtr.Zero);
                int iError;
                if (dwChars == 0) {
                    // Handle the error.
                    iError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    return "Unable to get error code string from System - Error " + iError;
                }

                string sRet;
                sRet = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(lpMsgBuf);

                // Free the buffer.
                lpMsgBuf = LocalFree(lpMsgBuf);
                return sRet;
            } catch (Exception ex) {
                return "Unable to get error code string from System -> " + ex;
            }
        }

        /// <summary>
        /// Append and OpenOrCreate both map to OPEN_ALWAYS, which opens the file or creates it;
        /// Create maps to CREATE_ALWAYS, which truncates an existing file. A mode not listed leaves
        /// 0.
        /// </summary>
        private static uint GetMode(System.IO.FileMode mode) {
            uint ret = 0;
            switch (mode) {
                case System.IO.FileMode.CreateNew:
                    ret = CREATE_NEW;
                    break;
                case System.IO.FileMode.Create:
                    ret = CREATE_ALWAYS;
                    break;
                case System.IO.FileMode.Append:
                    ret = OPEN_ALWAYS;
                    break;
                case System.IO.FileMode.Open:
                    ret = OPEN_EXISTING;
                    break;
                case System.IO.FileMode.OpenOrCreate:
                    ret = OPEN_ALWAYS;
                    break;
                case System.IO.FileMode.Truncate:
                    ret = TRUNCATE_EXISTING;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// ReadWrite ORs both generic rights together, and a value not listed leaves 0.
        /// </summary>
        private static uint GetAccess(System.IO.FileAccess access) {
            uint ret = 0;
            switch (access) {
                case System.IO.FileAccess.Read:
                    ret = GENERIC_READ;
                    break;
                case System.IO.FileAccess.ReadWrite:
                    ret = GENERIC_READ | GENERIC_WRITE;
                    break;
                case System.IO.FileAccess.Write:
                    ret = GENERIC_WRITE;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Only the exact values listed are matched; a combination such as Read | Delete matches no
        /// case and yields 0, which shares nothing.
        /// </summary>
        private static uint GetShare(System.IO.FileShare share) {
            uint ret = 0;

            switch (share) {
                case System.IO.FileShare.Read:
                    ret = FILE_SHARE_READ;
                    break;
                case System.IO.FileShare.ReadWrite:
                    ret = FILE_SHARE_READ | FILE_SHARE_WRITE;
                    break;
                case System.IO.FileShare.Write:
                    ret = FILE_SHARE_WRITE;
                    break;
                case System.IO.FileShare.Delete:
                    ret = FILE_SHARE_DELETE;
                    break;
                case System.IO.FileShare.None:
                    ret = 0;
                    break;
            }
            return ret;
        }
        #endregion
    }
}
