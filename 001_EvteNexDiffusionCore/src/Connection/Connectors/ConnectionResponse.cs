/*
 * Maps connection response codes to readable messages and keeps the last response's fields in
 * static properties shared by every caller. GetResponseMessage treats 100 to 111 and 127 as known
 * codes, and appends a detail to every known code except 127.
 */
using System;
using System.Text;


namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// ConnectionResponse implementation.
    /// </summary>
    internal static class ConnectionResponse
    {
        public const Byte ResponseOk = 100;
        public const Byte ResponseInvalid = 101;
        public const Byte ResponseTopicInvalid = 103;
        public const Byte ResponseClientReconnected = 105;
        public const Byte ResponseTopicExists = 110;
        public const Byte ResponseConnectionRejected = 111;
        public const Byte ResponseError = 127;
        public const Byte NextFreeResponse = 112;
        

        public const string ResponseOkString = "100";
        public const string ResponseRejectedString = "111";
        private const string ServerErrorMessage = "Connection failed due to server error.";
        private const string DefaultMessage = "Connection refused - reason code: ";

        /// <summary>
        /// Eleven entries cover the twelve codes 100 to 111: code 105 has no entry of its own, so
        /// the lookup below shifts codes from 105 upward down by one.
        /// </summary>
        private static readonly string[] responseMessages =
        {
            "Connected successfully.", //[100]
            "Invalid connection details.", //[101]
            "Unknown response - 102.", //[102]
            "One or more topics are invalid.", //[103]
            "Client expired or invalid.", //[104]
            "Unknown response - 106.", //[106]
            "Unknown response - 107.", //[107]
            "Unknown response - 108.", //[108]
            "Unknown response - 109.", //[109]
            "Topic(s) already exist.", //[110]
            "Connection rejected." //[111]
        };

        public static Byte ResponseCode { get; set; }
        public static String Data { get; set; }
        public static String ErrorMessage { get; set; }

        /// <summary>
        /// Returns Response message for given response code and detail.
        /// If code doesn't corespond to a known response, default message is returned.
        /// </summary>
        /// <param name="responseCode">Code</param>
        /// <param name="detail">Response deatil</param>
        /// <returns></returns>
        public static string GetResponseMessage(int responseCode, string detail = null)
        {
            // Codes below 100, codes 112 to 126 and codes above 127 fall through to DefaultMessage
            // plus the code; for example, 99 gives "Connection refused - reason code: 99".
            if (responseCode > ResponseOk - 1)
            {    //[100..]
                if (responseCode == ResponseError)
                {
                    return ServerErrorMessage;
                }
                if (responseCode < NextFreeResponse)
                {  //[100..111]
                    var idx = responseCode - ResponseOk;
                    // Worked examples: 104 gives index 4, and 105 also gives index 4, so both read
                    // "Client expired or invalid."; 111 gives 11 minus 1, which is index 10,
                    // "Connection rejected."
                    if (responseCode >= ResponseClientReconnected)
                    {
                        idx--;
                    }
                    var message = new StringBuilder(responseMessages[idx]);
                    // A null or empty detail leaves the message bare; otherwise 103 with detail
                    // "x" becomes "One or more topics are invalid. - x".
                    if (!string.IsNullOrEmpty(detail))
                    {
                        message.Append(" - ");
                        message.Append(detail);
                    }
                    return message.ToString();
                }
            }
            return DefaultMessage + responseCode;
        }

        public static Int32 ResponseVersion { get; set; }
    }
}
