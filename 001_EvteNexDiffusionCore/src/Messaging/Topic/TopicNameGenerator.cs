namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System.Text;

    /// <summary>
    ///     Generates unique topic names, used when a topic name has not specified during creation.
    /// </summary>
    public static class TopicNameGenerator
    {
        /// <summary>
        ///     Stores the current number in use.
        /// </summary>
        /// <seealso cref="GetNextTopicNameImpl()" />
        private static int theNumber;

        /// <summary>
        ///     Gets the next generated topic name, used when a client has not specified the actual
        ///     topic name.
        /// </summary>
        /// <returns>a topic name.</returns>
        public static string GetNextTopicName()
        {
            return GetNextTopicNameImpl();
        }

        /// <summary>
        /// The counter is incremented under a lock on the type so each call gets a distinct number;
        /// the decimal text of that number is encoded with Base32, e.g. 12 is encoded from the
        /// UTF-8 bytes of "12".
        /// </summary>
        private static string GetNextTopicNameImpl()
        {
            lock ( typeof ( TopicNameGenerator ) )
            {
                theNumber++;

                return Base32.ToBase32String(Encoding.UTF8.GetBytes(theNumber.ToString()));
            }
        }
    }
}
