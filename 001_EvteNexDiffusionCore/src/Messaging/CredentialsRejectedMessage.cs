/*
 * A control message that reports rejected credentials and carries the user name and password as
 * its two fixed headers. Unlike CredentialsMessage, it writes both headers whatever their values.
 * Parsing rebuilds Credentials from headers 0 and 1. The type queries mark it as a
 * credentials-rejected message only.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    public class CredentialsRejectedMessage : ControlMessage
    {
        public Credentials Credentials { get; set; }

        public CredentialsRejectedMessage(ByteBuffer buffer) : base(DiffusionMessageType.CredentialsRejected, buffer)
        {
        }

        /// <summary>
        /// credentials must not be null; its user name and password are written as headers even
        /// when they are empty.
        /// </summary>
        public CredentialsRejectedMessage(Credentials credentials) : base(DiffusionMessageType.CredentialsRejected)
        {
            Credentials = credentials;
            SetFixedHeaders(new[] { credentials.UserName, credentials.Password });
        }

        protected override void ApplyFixedHeaders(System.Collections.Generic.List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // Index 0 is the user name and index 1 is the password, the same order that the
            // constructor writes them in.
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
            // The only type query in this class that returns true.
            return true;
        }

        public override Boolean IsCredentialsMessage()
        {
            return false;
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
