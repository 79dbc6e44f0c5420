using System;
using System.Text;

namespace EvteNex.DiffusionCore
{
    /// <summary>
    /// Simple storage class to encapsulate credentials when connecting to a
    /// Diffusion server and make them attachable as meta-data to the ISession
    /// </summary>
    [Serializable]
    [Obsolete("Credentials will be renamed to V4Credentials in future versions.")]
    public class Credentials
    {
        public String UserName { get; set; }

        public String Password { get; set; }

        /// <summary>
        /// any object to be attached for future reference
        /// </summary>
        public Object Tag { get; set; }

        /// <summary>
        /// Leaves user name, password and tag null.
        /// </summary>
        public Credentials()
        {

        }

        public Credentials(String userName, String password)
        {
            UserName = userName;
            Password = password;
        }

        /// <summary>
        /// This attaches objects to the ISession for future reference. This is typically, but not
        /// limited to, a custom type that extends the WronInfo type. This can be used to ensure that if a client successfully
        /// authenticates to the root then the resulting WronInfo type can be attached to the credentials.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>The object being set - same as the input - This ensures you can attach on construction of the credentials</returns>
        public Object Attach(Object tag)
        {
            // Returns the argument unchanged so the call can be used inline while building the
            // credentials.
            Tag = tag;
            return tag;
        }

        /// <returns>A string of the user name, password and attachment</returns>
        public override String ToString()
        {
            StringBuilder buf = new StringBuilder();

            buf.Append("username=[");
            // Null prints as NULL, so a missing value can be told apart from an empty one.
            buf.Append(UserName == null ? "NULL" : UserName);

            buf.Append("] password=[");
            buf.Append(Password == null ? "NULL" : Password);

            buf.Append("]");

            // The attachment is shown through its own ToString and omitted entirely when null.
            if (Tag != null)
                buf.Append(" Attachment=[" + Tag + "]");

            return buf.ToString();
        }
    }
}
