using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Message form exposing the type, headers and payload as plain settable properties.
    /// </summary>
    public interface IExternalMessage
    {
        /// <summary>
        /// The <see cref="DiffusionMessageType"/> defines the type of message that is being sent. All Api messages extend the base <see cref="IMessageBase"/>.
        /// </summary>
        DiffusionMessageType MessageType { get; set; }

        /// <summary>
        /// Gets or sets headers for this message.
        /// </summary>
        string[] Headers { get; set; }

        /// <summary>
        /// Each message holds its payload as an array of bytes.
        /// </summary>
        byte[] Data { get; set; }

        /// <summary>
        /// Sets or gets the <see cref="IMessageHeaderTransformer"/>.
        /// </summary>
        IMessageHeaderTransformer HeaderTransformer { get; set; }
    }
}
