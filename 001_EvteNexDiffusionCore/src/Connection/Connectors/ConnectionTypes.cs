namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// A collection of constant values associated with the types of connections we can make.
    /// </summary>
    public static class ConnectionTypes
    {
        /// <summary>
        /// Numeric client type identifiers, one byte each.
        /// </summary>
        public static byte eventPublisher = 1;
        public static byte publisherClient = 16;
        public static byte unspecifiedClient = 20;
        public static byte javaClient = 21;
        public static byte dotnetClient = 22;
        public static byte flashClient = 23;
        public static byte silverlightClient = 24;
        public static byte iphoneClient = 25;
        /// <summary>
        /// The single-letter type for .NET over HTTP, as opposed to the byte type codes above.
        /// </summary>
        public static string httpTypeDotnet = "N";
    }
}
