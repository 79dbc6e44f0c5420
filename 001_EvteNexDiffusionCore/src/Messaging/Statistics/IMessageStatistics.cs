/*
 * Read-only message count plus largest, smallest and average message size, all held as long.
 */
namespace EvteNex.DiffusionCore.Messaging.Statistics
{
    public interface IMessageStatistics
    {
        long NumberOfMessages { get; }

        long MaximumMessageSize { get; }

        long MinimumMessageSize { get; }

        long AverageMessageSize { get; }
    }
}
