/*
 * Holds the protocol header values and writes them as two bytes: the protocol byte, then the
 * version cast to a byte.
 */
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.PropertyHandlers;


namespace EvteNex.DiffusionCore.Connection
{
    public static class ConnectionProtocol
    {
        public static byte protocolByte = 35; //0x23
        public static int protocolVersion = 4;
        public static string protocolVersionString = "4";

        /// <summary>
        /// Evaluated once when the type initializes, so reassigning protocolVersion later leaves
        /// this value unchanged.
        /// </summary>
        public static byte protocolVersionByte = (byte)protocolVersion;

        public static void PutProtocolHeader(ByteBuffer buffer)
        {
            buffer.Put(protocolByte);
            buffer.Put((byte)protocolVersion);
        }
    }
}
