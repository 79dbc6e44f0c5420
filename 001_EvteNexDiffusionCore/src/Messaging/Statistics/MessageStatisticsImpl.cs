using System.Runtime.CompilerServices;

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
            LogMessage(message, 1);
        }

        /**
        * log statistical information about the message having received it a number
        * of times.
        * 
        * @param message the message that has been logged
        * @param numberOfTimes the number of times the message has been received
        */
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void LogMessage(IMessageBase message, int numberOfTimes)
        {
            long size = message.Size();

            if (NumberOfMessages == 0 || size < MinimumMessageSize)
            {
                MinimumMessageSize = size;
            }

            if (size > MaximumMessageSize)
            {
                MaximumMessageSize = size;
            }

            NumberOfMessages += numberOfTimes;
            theTotalMessageSize += size * numberOfTimes;
        }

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
