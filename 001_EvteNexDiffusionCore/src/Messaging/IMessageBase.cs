using System;
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Common base of all messages: type tests, a timestamp, a lock flag and headers.
    /// </summary>
    public interface IMessageBase
    {
        /// <summary>
        /// Type tests. A message may answer true to more than one, for example a topic message and
        /// a client topic message.
        /// </summary>
        bool IsServerPingMessage();
        bool IsCredentialsRejectedMessage();
        bool IsCredentialsMessage();
        bool IsTopicMessage();
        bool IsClientTopicMessage();
        bool IsPingMessage();
        bool IsAbortNotification();
        bool IsAckMessage();
        bool IsFetchRequest();
        bool IsTopicStatus();

        /// <summary>
        /// Kept only for fragmented messages, which are obsolete.
        /// </summary>
        [Obsolete("This method will be removed in future versions. There is no replacement available.", false)]
        bool IsCancelFragments();

        /// <summary>
        /// Timestamp value of type long. Its unit is not fixed by this interface.
        /// </summary>
        long Timestamp { get; set; }

        /// <summary>
        /// Lock flag, settable by callers.
        /// </summary>
        bool IsLocked { get; set; }

        /// <summary>
        /// Append the given list of metadata strings into the set of metadata for
        /// this message.
        /// </summary>
        /// <param name="headers">The metadata strings to add.</param>
        void SetHeaders(params string[] headers);

        /// <summary>
        /// Append the given list of metadata strings into the set of metadata for
        /// this message.
        /// </summary>
        /// <param name="headers">The metadata strings to add.</param>
        void SetHeaders(List<string> headers);

        /// <summary>
        /// Headers property. GetHeaders returns the same list of metadata strings.
        /// </summary>
        List<string> Headers { get; }

        /// <summary>
        /// Returns the metadata for this message
        /// </summary>
        /// <returns>The list of metadata strings for this message.</returns>
        List<string> GetHeaders();

        /// <summary>
        /// Returns the metadata string located at the given index.
        /// </summary>
        /// <param name="index">The index location of the string to return.</param>
        /// <returns></returns>
        string GetHeader(int index);

        /// <summary>
        /// Size is the content in use and Capacity is the space allocated.
        /// </summary>
        int Size();

        int Capacity();
    }
}
