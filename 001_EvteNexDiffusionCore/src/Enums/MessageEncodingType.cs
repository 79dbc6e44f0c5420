namespace EvteNex.DiffusionCore.Enums
{
    /// <summary>
    /// Defines the type of content and/or the encoding that Diffusion supports.
    /// </summary>
    public enum MessageEncodingType : byte
    {
        /// <summary> <para>Indicates that no data content applied to a message.</para><para/> Indicates to Diffusion that no encoding is required. </summary>
        NONE = 0x00,
        /// <summary>Indicates that encryption is required on the data</summary>
        CRYPTOREQUESTED = 0x01,
        /// <summary>Indicates that compression is required on the data content</summary>
        COMPRESSREQUESTED = 0x02,
        /// <summary>Indicates that Base64 encoding is required on the data content</summary>
        BASE64REQUESTED = 0x03,
        /// <summary>Indicates that the data content has been encrypted</summary>
        ENCRYPTED = 0x11,
        /// <summary>Indicates that the data content has been compressed</summary>
        COMPRESSED = 0x12,
        /// <summary>Indicates that the data content has been Base64 encoded</summary>
        BASE64APPLIED = 0x13,
    }
}
