/*
 * A control message that carries a user name and a password as its two fixed headers. When it is
 * built from a Credentials object, it writes the headers only if both values are non-empty. When
 * it is read from a buffer, it rebuilds Credentials from headers 0 and 1. The type queries report
 * it as a credentials message and as nothing else.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    public class CredentialsMessage : ControlMessage
    {

        public Credentials Credentials { get; set; }

        public CredentialsMessage(ByteBuffer buffer) : base(DiffusionMessageType.Credentials, buffer)
        {
        }

        /// <summary>
        /// credentials must not be null, since its members are read straight away.
        /// </summary>
        public CredentialsMessage(Credentials credentials) : base(DiffusionMessageType.Credentials)
        {
            Credentials = credentials;
            // If either the user name or the password is null or empty, no fixed headers are set,
            // though Credentials is still stored.
            if ((!String.IsNullOrEmpty(credentials.UserName)) && (!String.IsNullOrEmpty(credentials.Password)))
            {
                SetFixedHeaders(new[] { credentials.UserName, credentials.Password });
            }
        }

        protected override void ApplyFixedHeaders(System.Collections.Generic.List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // A new Credentials object replaces any existing one; the user name is read from index
            // 0 and the password from index 1.
            Credentials = new Credentials(headers[0], headers[1]);
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // The user name and the password.
            return 2;
        }


        public override Boolean IsServerPingMessage()
        {
            return false;
        }

        public override Boolean IsCredentialsRejectedMessage()
        {
            return false;
        }

        public override Boolean IsCredentialsMessage()
        {
            // The only type query in this class that returns true.
            return true;
        }

        public override Boolean IsClientTopicMessage()
        {
            return false;
        }

        public override Boolean IsPingMessage()
        {
            return false;
        }

        public override Boolean IsAbortNotification()
        {
            return false;
        }

        public override Boolean IsAckMessage()
        {
            return false;
        }

        public override Boolean IsFetchRequest()
        {
            return false;
        }

        public override Boolean IsTopicStatus()
        {
            return false;
        }

        [Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public override Boolean IsCancelFragments()
        {
            return false;
        }
    }
}
