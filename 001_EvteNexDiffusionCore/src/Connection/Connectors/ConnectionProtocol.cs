/*
 * Holds the byte codes used in connect messages and writes the two-byte protocol header, 35 then
 * version 4. ProcessConnectionResponse expects the same protocol byte first in replies.
 */
using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// sets the bytes for use in connect bytes
    /// </summary>
    public static class ConnectionProtocol
    {
        public static byte connectProtocolByte = 35; //0x23
        public static byte connectPluginClientByte = 24; //0x18
        public static byte connectEventPublisherByte = 13; //0x0D
        public static byte connectExternalPublisherByte = 14; //0x0E
        public static byte connectEventDistributorByte = 15; //0x0F
        public static byte connectEventDistributorServerByte = 16; //0x10
        public static byte connectCapabilitiesByte = 7; 
        public static byte protocolVersion = 4;
        public static string protocolVersionString = "4";

        /// <summary>
        /// Writes only the protocol and version bytes; none of the client or publisher type bytes
        /// above are written here.
        /// </summary>
        public static void PutProtocolHeader(ByteBuffer buffer)
        {
            buffer.Put(connectProtocolByte);
            buffer.Put(protocolVersion);
        }
    }
}
