/*
 * The first three reasons are numbered explicitly and the rest continue implicitly: IoException is
 * 4 and ClosedByPublisher is 13.
 */
namespace EvteNex.DiffusionCore.Messaging.Enums
{
    public enum ClientCloseReason
    {
        ConnectionLost = 1,

        MessageQueueLimitReached = 2,

        ClosedByClient = 3,

        IoException,

        MessageTooLarge,

        InternalError,

        DecryptError,

        InvalidInboundMessage,

        ClientUnresponsive,

        Aborted,

        Timeout,

        ServerClosing,

        ClosedByPublisher,
    }
}
