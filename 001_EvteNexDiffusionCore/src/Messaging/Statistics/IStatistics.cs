/*
 * Start time and uptime in milliseconds, plus uptime as a string.
 */
namespace EvteNex.DiffusionCore.Messaging.Statistics
{
    public interface IStatistics
    {
        long StartTimeMillis { get; }

        long UptimeMillis { get; }

        string Uptime { get; }
    }
}
