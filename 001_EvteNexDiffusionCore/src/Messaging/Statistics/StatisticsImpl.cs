/*
 * Tracks how long something has been running across start and stop cycles, in milliseconds from
 * Utils.GetCurrentTimeMillis. A start time of -1 means timing is stopped. StopTiming adds the
 * current run to the running total, and UptimeMillis also adds any run still in progress.
 */
using System;
using System.Runtime.CompilerServices;


namespace EvteNex.DiffusionCore.Messaging.Statistics
{
    public abstract class StatisticsImpl : IStatistics
    {
        private static long CurrentTimeMillis
        {
            get { return Convert.ToInt64(Utils.GetCurrentTimeMillis()); }
        }
        private long theTotalUptime;

        /// <summary>
        /// Start timing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartTiming()
        {
            // Repeated StartTiming calls while running keep the first start time.
            if (theStartTime == -1)
            {
                theStartTime = CurrentTimeMillis;
            }
        }

        /// <summary>
        /// Stop timing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopTiming()
        {
            if (theStartTime != -1)
            {
                theTotalUptime += CurrentTimeMillis - theStartTime;
            }
            theStartTime = -1;
        }

        public long StartTimeMillis
        {
            get
            {
                return theStartTime;
            }
        }

        private long theStartTime = -1;

        /// <summary>
        /// Get the API uptime
        /// </summary>
        public long UptimeMillis
        {
            get
            {
                if (theStartTime == -1)
                {
                    return theTotalUptime;
                }
                // Example: a run from 1000 to 1500, then a restart at 2000 read at 2300, gives 500
                // + 300 = 800.
                return theTotalUptime + (CurrentTimeMillis - theStartTime);
            }
        }

        public string Uptime
        {
            get
            {
                return Utils.FormatElapsedTime(UptimeMillis);
            }
        }
    }
}
