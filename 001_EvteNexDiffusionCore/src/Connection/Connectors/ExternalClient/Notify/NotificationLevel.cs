/*
 * Defines five notification levels as class-based enum instances. Each pairs a nested enum value
 * with a numeric code string and two flags that say whether properties and metadata are included.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify

{
    #region Using Directives

    using EvteNex.DiffusionCore.ExtensionMethods;

    #endregion

    public class NotificationLevel : AdvancedEnum<NotificationLevel>
    {
        public enum Notification
        {
            MINIMUM,
            PROPERTIES,
            METADATA,
            FULL,
            NONE
        }

        /// <summary>
        /// Codes run from "0" to "4" in declaration order. Properties sets only the properties
        /// flag, Metadata only the metadata flag, Full sets both, and Minimum and None set neither.
        /// </summary>
        public static readonly NotificationLevel Minimum =
            new NotificationLevel(Notification.MINIMUM, "0", false, false);

        public static readonly NotificationLevel Properties =
            new NotificationLevel(Notification.PROPERTIES, "1", true, false);

        public static readonly NotificationLevel Metadata =
            new NotificationLevel(Notification.METADATA, "2", false, true);

        public static readonly NotificationLevel Full = new NotificationLevel(Notification.FULL, "3", true, true);

        public static readonly NotificationLevel None =
            new NotificationLevel(Notification.NONE, "4", false, false);

        /// <summary>
        /// Private, so these five fields are the only instances.
        /// </summary>
        private NotificationLevel(Notification notification, string code, bool properties, bool metadata)
        {
            InternalEnum = notification;
            NotificationCode = code;
            NotificationProperties = properties;
            NotificationMetadata = metadata;
        }

        public string NotificationCode { get; set; }

        public bool NotificationProperties { get; set; }

        public bool NotificationMetadata { get; set; }
    }
}
