using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Messaging
{
	/// <summary>
	/// A list of known variations of diffusion client connections.
	/// </summary>
    public class MessagingClientType
    {
        /// <summary>
        /// The external
        /// </summary>
        public const string EXTERNAL = "External";

        /// <summary>
        /// The flash client
        /// </summary>
        public const string FLASH = "Flash";

        /// <summary>
        /// The SILVERLIGHT client
        /// </summary>
        public const string SILVERLIGHT = "Silverlight";

        /// <summary>
        /// The HTTP callback client
        /// </summary>
        public const string HTTPCallback = "HTTP Callback";

        /// <summary>
        /// The HTTP iframe client
        /// </summary>
        public const string HTTPIframe = "HTTP IFrame";

        /// <summary>
        /// The publisher client
        /// </summary>
        public const string PUBLISHER = "Publisher";
    }
}
