/*
 * Declares the zip enumerations for encryption algorithm, update mode, general-purpose header
 * bits, host system, test progress and strategy, and Zip64 use. It also declares the callback that
 * reports test results.
 */
using System;

namespace ICSharpCode.SharpZipLib.Zip
{
    public enum EncryptionAlgorithm
    {
        None = 0,
        PkzipClassic = 1,
        /// <summary>
        /// Every member has an explicit value, so adding or reordering members never shifts an
        /// existing value.
        /// </summary>
        Des = 26113,
        RC2 = 26114,
        TripleDes168 = 26115,
        TripleDes112 = 26121,
        Aes128 = 26126,
        Aes192 = 26127,
        Aes256 = 26128,
        RC2Corrected = 26370,
        Blowfish = 26400,
        Twofish = 26401,
        RC4 = 26625,
        Unknown = 65535
    }

    public enum FileUpdateMode
    {
        Safe = 0,
        Direct = 1
    }

    /// <summary>
    /// Each member is a single bit except Method; with Flags, values combine with bitwise OR.
    /// </summary>
    [Flags]
    public enum GeneralBitFlags
    {
        Encrypted = 1,
        /// <summary>
        /// Method is 6, which is 2 | 4, so it spans two bits; HasFlag(Method) is true only when
        /// both are set, while (flags &amp; Method) != 0 is true when either is set.
        /// </summary>
        Method = 6,
        Descriptor = 8,
        ReservedPKware4 = 16,
        Patched = 32,
        StrongEncryption = 64,
        Unused7 = 128,
        Unused8 = 256,
        Unused9 = 512,
        Unused10 = 1024,
        UnicodeText = 2048,
        EnhancedCompress = 4096,
        HeaderMasked = 8192,
        ReservedPkware14 = 16384,
        ReservedPkware15 = 32768
    }

    public enum HostSystemID
    {
        Msdos = 0,
        Amiga = 1,
        OpenVms = 2,
        Unix = 3,
        VMCms = 4,
        AtariST = 5,
        OS2 = 6,
        Macintosh = 7,
        ZSystem = 8,
        Cpm = 9,
        WindowsNT = 10,
        MVS = 11,
        Vse = 12,
        AcornRisc = 13,
        Vfat = 14,
        AlternateMvs = 15,
        BeOS = 16,
        Tandem = 17,
        OS400 = 18,
        OSX = 19,
        WinZipAES = 99
    }

    public enum TestOperation
    {
        Initialising = 0,
        EntryHeader = 1,
        EntryData = 2,
        EntryComplete = 3,
        MiscellaneousTests = 4,
        Complete = 5
    }

    public enum TestStrategy
    {
        FindFirstError = 0,
        FindAllErrors = 1
    }

    public enum UseZip64
    {
        Off = 0,
        On = 1,
        Dynamic = 2
    }

    /// <summary>
    /// Gets the current TestStatus together with a message string as the test advances.
    /// </summary>
    public delegate void ZipTestResultHandler(TestStatus status, string message);
}
