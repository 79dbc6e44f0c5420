/*
 * Declares a single parameterless operation, ApiDoSendPingMessage, that returns nothing.
 */
namespace EvteNex.DiffusionCore.Connection.Services
{
    public interface IDiffusionPingService
    {
        void ApiDoSendPingMessage();
    }
}
