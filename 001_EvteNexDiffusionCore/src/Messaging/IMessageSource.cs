using EvteNex.DiffusionCore.Messaging.Enums;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Defines the source of a message. A message could come from various sources, such as a client itself (e.g.  <see cref="TopicClientImpl"/>), 
    /// through an event publisher channel, or from a server.
    /// 
    /// The message source needs to be specified as isn't detectable from the messages themselves.
    /// </summary>
    public interface IMessageSource
    {
        /// <summary>
        /// Must be supplied by the implementer, because the source cannot be detected from the
        /// message.
        /// </summary>
        MessageSourceType SourceType { get; }
    }
}
