using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Class for AbortNotification, which is sent server->client to abort a fragment sequence
    /// </summary>
    public class AbortNotificationMessage : ControlMessage
    {
        /// <summary>
        /// Constructor of AbortNotification message
        /// </summary>
        public AbortNotificationMessage() : base(DiffusionMessageType.Abort)
        {
        }

        #region Basic Method Impl

        /// <summary>
        /// Decide if the message is a server ping message
        /// </summary>
        /// <returns>Return a non false value. The message is a server ping message, otherwise not</returns>
        public override bool IsServerPingMessage() { return false; }


        public override bool IsCredentialsRejectedMessage()
        {
            return false;
        }

        public override bool IsCredentialsMessage()
        {
            return false;
        }

        /// <summary>
        /// Client topic message?
        /// </summary>
        /// <returns>Return value</returns>
        public override bool IsClientTopicMessage() { return false; }

        /// <summary>
        /// Is ping message?
        /// </summary>
        /// <returns>return a bool value</returns>
        public override bool IsPingMessage() { return false; }

        /// <summary>
        /// Is abort notification?
        /// </summary>
        /// <returns></returns>
        public override bool IsAbortNotification() { return true; }

        /// <summary>
        /// Decide if the message is an ack message
        /// </summary>
        /// <returns>Always false</returns>
        public override bool IsAckMessage() { return false; }

        /// <summary>
        /// Is fetch request?
        /// </summary>
        /// <returns></returns>
        public override bool IsFetchRequest() { return false; }

        /// <summary>
        /// Is topic status?
        /// </summary>
        /// <returns></returns>
        public override bool IsTopicStatus()
        {
            return false;
        }

        [System.Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public override bool IsCancelFragments()
        {
            return false;
        }

        public override int Capacity()
        {
            // Abort notifications have no capacity to report.
            throw new System.NotSupportedException();
        }

        #endregion
    }
}
