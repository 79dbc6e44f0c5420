/*
 * Holds the HTTP version text and the short query-parameter names that the WebSocket connector
 * uses to build its registration request, such as ty for the connection type and c for the client
 * id.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    public static class HttpConstants
    {
        public static string httpVersion = "HTTP/1.1";

        public static string methodHeader = "m";

        public static string typeHeader = "ty";

        public static string capabilitiesHeader = "ca";

        public static string versionHeader = "v";

        public static int duplexCommand = 3;

        public static string usernameHeader = "username";

        public static string passwordHeader = "password";

        public static string topicHeader = "t";

        public static string clientIdHeader = "c";

        public static byte messageSeparator = 0x08;
    }
}
