namespace EvteNex.DiffusionCore.Messaging.Statistics
{
    /**
     * Record statistics for messages. 
     */
    public class MessageStatisticsImpl : IMessageStatistics
    {
        /**
         * log statistical information about the message
         * 
         * @param message the message that has been logged
         */
        public void LogMessage(IMessageBase message)
        {
        }

        /**
        * log statistical information about the message having received it a number
        * of times.
        * 
        * @param message the message that has been logged
        * @param numberOfTimes the number of times the message has been received
        */
        public void LogMessage(IMessageBase message, int numberOfTimes)
        {
        }

        /// <summary>
        /// Nothing in this class updates the counters, so they stay at 0.
        /// </summary>
        public long NumberOfMessages { get; private set; }

        public long MaximumMessageSize { get; private set; }
        
        public long MinimumMessageSize { get; private set; }

        private long theTotalMessageSize;

        public long AverageMessageSize
        {
            get
            {
                // guard against /0
                if (NumberOfMessages == 0)
                {
                    return 0;
                }

                // Integer division truncates. For example, a total of 10 over 3 messages gives 3.
                return theTotalMessageSize / NumberOfMessages;
            }
        }
    }
}
