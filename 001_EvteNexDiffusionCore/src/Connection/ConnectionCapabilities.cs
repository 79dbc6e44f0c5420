using System;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// Used to enable & disable client capabilites
    /// </summary>
    public class ConnectionCapabilities
    {
        /// <summary>
        /// Each capability is one bit of a single byte, so any set of them fits into one flag
        /// value.
        /// </summary>
        private const byte CapabilityEncrypt = 0x01;
        private const byte CapabilityCompress = 0x02;
        private const byte CapabilityBase64 = 0x04;
        private const byte CapabilityUnified = 0x08;

        public static ConnectionCapabilities NO_CAPABILITIES = new ConnectionCapabilities(0x00);
        /// <summary>
        /// The classic set has every bit except the unified one (0x07). The unified set adds 0x08
        /// to give 0x0F.
        /// </summary>
        public static ConnectionCapabilities CLASSIC_ALL_CAPABILITIES = new ConnectionCapabilities(CapabilityEncrypt | CapabilityCompress | CapabilityBase64);
        public static ConnectionCapabilities UNIFIED_ALL_CAPABILITIES = new ConnectionCapabilities(CapabilityEncrypt | CapabilityCompress | CapabilityBase64 | CapabilityUnified);

        private readonly Byte theCapabilitiesByte;

        /// <summary>
        /// True if encryption is supported, false otherwise
        /// </summary>
        public Boolean CanEncrypt
        {
            get { return (theCapabilitiesByte & CapabilityEncrypt) != 0; }
        }

        /// <summary>
        /// True if compression is supported, false otherwise
        /// </summary>
        public Boolean CanCompress
        {
            get { return (theCapabilitiesByte & CapabilityCompress) != 0; }
        }

        /// <summary>
        /// True if base64 encoding is used, false otherwise
        /// </summary>
        public Boolean CanBase64
        {
            get { return (theCapabilitiesByte & CapabilityBase64) != 0; }
        }

        /// <summary>
        /// True if the unified API is used, false otherwise
        /// </summary>
        public Boolean IsUnifiedApi
        {
            get { return (theCapabilitiesByte & CapabilityUnified) != 0; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="capabilitiesByte"> Byte flag representing the capability set to permit or enable</param>
        private ConnectionCapabilities(int capabilitiesByte)
        {
            // Only the low eight bits are kept, so values above 0xFF wrap.
            theCapabilitiesByte = (Byte)capabilitiesByte;
        }

        /// <summary>
        /// Return the capability flag as a byte flag
        /// </summary>
        /// <returns>Byte flag equivalent of the capability set represented by this ConnectionCapabilities object.</returns>
        public Byte AsByte()
        {
            return theCapabilitiesByte;
        }

        /// <summary>
        /// This method is used to subtract capabilities from another ConnectionCapabilities object.
        /// 
        /// For example given:
        /// 
        /// ConnectionCapabilities a = CLASSIC_ALL_CAPBILITIES
        /// ConnectionCapabilities b = UNIFIED_API
        /// 
        /// a.Subtract(b) 
        /// 
        /// will return a ConnectionCapbilities object with all of the capabilities of CLASSIC_ALL_CAPBILITIES with the flags
        /// of UNIFIED_ALL_CAPBILITIES flipped to the NO_CAPABILITIES value.  
        /// 
        /// This function is used for capability negotiation within the UnifiedAPIClient and UnifiedPublishingClient.
        /// </summary>
        /// <param name="other">ConnectionCapabilities to subtract from this ConnectionCapabilities</param>
        /// <returns>The new set of capabilities</returns>
        public ConnectionCapabilities Subtract(ConnectionCapabilities other)
        {
            // Clears every bit that is set in other and keeps the rest. For example, 0x0F minus
            // 0x08 gives 0x07, and 0x07 minus 0x0F gives 0x00.
            return new ConnectionCapabilities(theCapabilitiesByte & ~other.theCapabilitiesByte);
        }

        /// <summary>
        /// Determines whether the two ConnectionCapabilities objects are equal, based on their internal byte flag representation.
        /// </summary>
        /// <param name="other">The ConnectionCapabilities object to compare to this one.</param>
        /// <returns>True if the two objects are equal, false otherwise.</returns>
        private bool Equals(ConnectionCapabilities other)
        {
            // Equality depends only on the flag byte, so two separate instances with the same bits
            // count as equal.
            return theCapabilitiesByte == other.theCapabilitiesByte;
        }

        /// <summary>
        /// Determines whether two ConnectionCapabilities objects are the same
        /// NOTE: When you override Equals, you should also override GetHashCode and
        /// the equality operator. The default behavior of GetHashCode is to use reference identity.
        /// </summary>
        /// <param name="obj">Another ConnectionCapabilities object</param>
        /// <returns>true if the objects are the same</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Other types and subclass checks fall through to the byte comparison only when obj is
            // a ConnectionCapabilities.
            return obj is ConnectionCapabilities && Equals((ConnectionCapabilities)obj);
        }

        /// <summary>
        /// Returns a hash code for this object to be used when storeing it in a hash tables.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        /// <remarks>Two objects that are equal should return the same hash code.</remarks>
        public override int GetHashCode()
        {
            // Hashes the same byte that Equals compares, so equal instances give the same hash.
            return theCapabilitiesByte.GetHashCode();
        }

    }
}
