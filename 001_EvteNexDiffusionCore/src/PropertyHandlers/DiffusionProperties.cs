using EvteNex.DiffusionCore.PropertyHandler;

namespace EvteNex.DiffusionCore.PropertyHandlers
{
    /// <summary>
    /// This class contains the Diffusion control properties.
    /// </summary>
    public class DiffusionProperties : BaseProperties
    {
        /// <summary>
        /// A single shared instance is kept because the constructor is private.
        /// </summary>
        private static DiffusionProperties instance;

        /// <summary>
        /// Helper that holds an instance of the declaration.
        /// </summary>
        public static DiffusionProperties Instance
        {
            // Created on first access. With loadFromFile false, the values always come from the
            // embedded resource, and reloading stays off even though dynamic is true.
            get { return instance ?? (instance = new DiffusionProperties(true, false, false)); }
        }

        /// <summary>
        /// Builds the Diffusion properties.
        /// </summary>
        /// <param name="dynamic">Whether the properties are reloaded when the file changes</param>
        /// <param name="loadFromFile">Whether the properties are loaded from a file</param>
        /// <param name="useIsolatedStorage">Whether the properties are held in isolated storage</param>
        private DiffusionProperties(bool dynamic, bool loadFromFile, bool useIsolatedStorage) 
            : base(dynamic, loadFromFile, useIsolatedStorage) {}

        /// <summary>
        /// Override the properties name to be called "diffusion".
        /// </summary>
        protected override string GetPropertiesName()
        {
            // This name yields the file "diffusion.properties" and the embedded resource property
            // "diffusionproperties". The public propertiesName field holds the same text.
            return "diffusion";
        }

        /// <summary>
        /// Stores the base property name for the number of Diffusion properties.
        /// </summary>
        public static string propertiesName = "diffusion";

        /// <summary>
        /// Stores the name of the property which determines the maximum size for incoming messages.
        /// </summary>
        public static string maxMessageSize = "max.message.size";

        /// <summary>
        /// Stores the name of the property which determines the number of bytes used to denote
        /// the message length in bytes.
        /// 
        /// Should not be altered.
        /// </summary>
        public static string messageLengthSize = "message.length.size";

        /// <summary>
        /// Stores the default capacity to use when loading messages from a channel.
        /// </summary>
        public static string defaultLoadMessageCapacity = "default.load.message.capacity";

        /// <summary>
        /// Stores the default capacity to use when loading delta messages from a channel.
        /// </summary>
        public static string defaultDeltaMessageCapacity = "default.delta.message.capacity";

        /// <summary>
        /// Stores the default connection timeout (milliseconds)
        /// </summary>
        public static string connectionTimeout = "connection.timeout";
    }
}
