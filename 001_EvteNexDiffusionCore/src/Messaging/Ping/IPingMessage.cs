/*
 * Ping message holding its creation time and the time since creation as a double.
 */
namespace EvteNex.DiffusionCore.Messaging.Ping
{
    public interface IPingMessage : IMessageBase
    {
        long CreationTime { get; set; }

        double TimeSinceCreation { get; }
    }
}
