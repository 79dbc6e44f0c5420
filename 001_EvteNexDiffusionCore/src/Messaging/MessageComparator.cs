namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// A comparator class that can compare two message objects for order
    /// </summary>
    public class MessageComparator
    {
        /// <summary>
        /// Compares two messages
        /// </summary>
        /// <param name="message1">The first message</param>
        /// <param name="message2">The second message</param>
        /// <returns>0 if both are equal, -1 if message1 orders first, 1 otherwise</returns>
        public virtual int Compare(IMessageBase message1, IMessageBase message2)
        {
            // Nulls order before any message, and two nulls compare equal.
            if (message1 == null)
            {
                if (message2 == null)
                {
                    return 0;
                }

                return -1;
            }

            if (message2 == null)
            {
                return 1;
            }

            return CompareMessage(message1, message2);
        }

        /// <summary>
        /// Concrete implementation to compare two messages
        /// </summary>
        /// <param name="message1">The first message</param>
        /// <param name="message2">The second message</param>
        /// <returns>0 if message1 equals message2, -1 if message1 &lt; message2, 1 if &gt; message2</returns>
        protected virtual int CompareMessage(IMessageBase message1, IMessageBase message2)
        {
            // The same instance compares equal; distinct messages never return 0 here.
            if (ReferenceEquals(message1, message2))
            {
                return 0;
            }

            long timestamp1 = message1.Timestamp;
            long timestamp2 = message2.Timestamp;

            // Equal timestamps on distinct messages give 1 in both directions, so Compare(a,b) and
            // Compare(b,a) both return 1 when timestamps tie.
            if (timestamp1 >= timestamp2)
            {
                return 1;   // "greater than"
            }

            return -1;      // "less than"
        }
    }
}
