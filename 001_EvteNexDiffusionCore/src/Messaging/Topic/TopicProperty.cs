/*
 * Defines a fixed set of topic property values, each carrying a short string key, and maps a key
 * back to its instance. The instances are static readonly fields created once, and the private
 * constructor means only this class can make them, so two references to the same property are the
 * same object. FromKey builds a key-to-instance table on its first call through Initialise and
 * then looks the key up in it, so callers need no setup step first.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicProperty {
        /// <summary>
        /// Lookup table from key string to instance. It stays null until Initialise first runs, is
        /// filled once, and is then reused by every later FromKey call.
        /// </summary>
        private static Dictionary<String, TopicProperty> _theKeyToEnum;

        /// <summary>
        /// The table is keyed by the value Key had when the table was built, so changing Key
        /// afterwards does not change what FromKey finds for that instance.
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// Private, so the static fields below are the only instances.
        /// </summary>
        private TopicProperty(String key) {
            Key = key;
        }

        /// <summary>
        /// Returns the instance whose key equals the argument exactly, using the default
        /// case-sensitive string comparison; for example, FromKey("LOC") returns Lockable. The
        /// dictionary indexer throws KeyNotFoundException for an unknown key and
        /// ArgumentNullException for a null key.
        /// </summary>
        public static TopicProperty FromKey(String key)
        {
            // The table must exist before the lookup. After the first call this is only a null
            // check.
            Initialise();
            return _theKeyToEnum[key];
        }

        /// <summary>
        /// Builds the table once. The collection initializer calls Add for each entry, so two
        /// properties sharing a key would make it throw ArgumentException. The keys as listed are
        /// distinct.
        /// </summary>
        static void Initialise() {
            if (_theKeyToEnum == null)
            {
                // The static readonly fields read here are already set, because the runtime
                // initialises a class's static fields before they are first accessed, so no entry
                // is null.
                _theKeyToEnum = new Dictionary<string, TopicProperty>
                {
                    {Lockable.Key, Lockable},
                    {Attachment.Key, Attachment},
                    {AttachmentClass.Key, AttachmentClass},
                    {Reference.Key, Reference},
                    {SubscriptionHandler.Key, SubscriptionHandler},
                    {SubscriptionHandlerClass.Key, SubscriptionHandlerClass},
                    {FetchHandler.Key, FetchHandler},
                    {FetchHandlerClass.Key, FetchHandlerClass},
                    {LoadMessageCapacity.Key, LoadMessageCapacity},
                    {DeltaMessageCapacity.Key, DeltaMessageCapacity},
                    {IntrospectionMask.Key, IntrospectionMask},
                    {LockTimeout.Key, LockTimeout},
                    {TidyOnUnsubcribe.Key, TidyOnUnsubcribe},
                    {DomainTopicName.Key, DomainTopicName},
                    {LoadEncoding.Key, LoadEncoding},
                    {DeltaEncoding.Key, DeltaEncoding},
                    {LoadFragmentSize.Key, LoadFragmentSize},
                    {LoadFragmentLifecycle.Key, LoadFragmentLifecycle},
                    {DeltaFragmentLifecycle.Key, DeltaFragmentLifecycle},
                    {DataInitialiser.Key, DataInitialiser},
                    {DataInitialiserClass.Key, DataInitialiserClass},
                    {LoadHeaders.Key, LoadHeaders},
                    {LoadAckRequired.Key, LoadAckRequired},
                    {DeltaAckRequired.Key, DeltaAckRequired},
                    {PagedComparator.Key, PagedComparator},
                    {PagedComparatorClass.Key, PagedComparatorClass},
                    {PagedDuplicatesPolicy.Key, PagedDuplicatesPolicy},
                    {ProtocolBufferClass.Key, ProtocolBufferClass},
                    {ProtocolBufferName.Key, ProtocolBufferName},
                    {ProtocolBufferUpdateMode.Key, ProtocolBufferUpdateMode},
                    {ProtocolBufferDeletionValue.Key, ProtocolBufferDeletionValue},
                    {CustomHandler.Key, CustomHandler},
                    {CustomHandlerClass.Key, CustomHandlerClass},
                    {RecordEmptyFieldValue.Key, RecordEmptyFieldValue},
                    {ServiceType.Key, ServiceType},
                    {ServiceHandler.Key, ServiceHandler},
                    {ServiceHandlerClass.Key, ServiceHandlerClass},
                    {ServiceTimeout.Key, ServiceTimeout},
                    {ServiceTargetTopic.Key, ServiceTargetTopic},
                    {ServiceHeaders.Key, ServiceHeaders},
                    {SlaveMasterTopic.Key, SlaveMasterTopic},
                    {RoutingHandler.Key, RoutingHandler},
                    {RoutingHandlerClass.Key, RoutingHandlerClass},
                    {NotifyMetadataCaching.Key, NotifyMetadataCaching},
                    {NotifyAllTopics.Key, NotifyAllTopics}
                };
            }
        }

        /// <summary>
        /// Each string passed here is the key FromKey matches on. A new property needs both a field
        /// here and an entry in Initialise before FromKey can return it.
        /// </summary>
        public static readonly TopicProperty Lockable = new TopicProperty("LOC");
        public static readonly TopicProperty Attachment = new TopicProperty("ATO");
        public static readonly TopicProperty AttachmentClass = new TopicProperty("ATC");
        public static readonly TopicProperty Reference = new TopicProperty("REF");
        public static readonly TopicProperty SubscriptionHandler = new TopicProperty("SHO");
        public static readonly TopicProperty SubscriptionHandlerClass = new TopicProperty("SHC");
        public static readonly TopicProperty FetchHandler = new TopicProperty("FHO");
        public static readonly TopicProperty FetchHandlerClass = new TopicProperty("FHC");
        public static readonly TopicProperty LoadMessageCapacity = new TopicProperty("LMC");
        public static readonly TopicProperty DeltaMessageCapacity = new TopicProperty("DMC");
        public static readonly TopicProperty IntrospectionMask = new TopicProperty("ISM");
        public static readonly TopicProperty LockTimeout = new TopicProperty("LTO");
        public static readonly TopicProperty TidyOnUnsubcribe = new TopicProperty("TOU");
        public static readonly TopicProperty DomainTopicName = new TopicProperty("DTN");
        public static readonly TopicProperty LoadEncoding = new TopicProperty("LEN");
        public static readonly TopicProperty DeltaEncoding = new TopicProperty("DEN");
        /// <summary>
        /// Obsolete marks this field for removal, and code that uses it is shown the message. The
        /// field itself is constructed like the others.
        /// </summary>
        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public static readonly TopicProperty LoadFragmentSize = new TopicProperty("LFS");
        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public static readonly TopicProperty DeltaFragmentSize = new TopicProperty("DFS");
        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public static readonly TopicProperty LoadFragmentLifecycle = new TopicProperty("LFL");
        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public static readonly TopicProperty DeltaFragmentLifecycle = new TopicProperty("DFL");
        public static readonly TopicProperty DataInitialiser = new TopicProperty("DIO");
        public static readonly TopicProperty DataInitialiserClass = new TopicProperty("DIC");
        public static readonly TopicProperty LoadHeaders = new TopicProperty("LDH");
        public static readonly TopicProperty LoadAckRequired = new TopicProperty("LAR");
        public static readonly TopicProperty DeltaAckRequired = new TopicProperty("DAR");
        /// <summary>
        /// From here the keys are longer and contain an underscore, but lookup treats every key as
        /// a whole string, so the form makes no difference to matching.
        /// </summary>
        public static readonly TopicProperty PagedComparator = new TopicProperty("PX_CO");
        public static readonly TopicProperty PagedComparatorClass = new TopicProperty("PX_CC");
        public static readonly TopicProperty PagedDuplicatesPolicy = new TopicProperty("PX_DP");
        public static readonly TopicProperty ProtocolBufferClass = new TopicProperty("G_PC");
        public static readonly TopicProperty ProtocolBufferName = new TopicProperty("G_MN");
        public static readonly TopicProperty ProtocolBufferUpdateMode = new TopicProperty("G_UM");
        public static readonly TopicProperty ProtocolBufferDeletionValue = new TopicProperty("G_DV");
        public static readonly TopicProperty CustomHandler = new TopicProperty("U_HO");
        public static readonly TopicProperty CustomHandlerClass = new TopicProperty("U_HC");
        public static readonly TopicProperty RecordEmptyFieldValue = new TopicProperty("R_EFV");
        public static readonly TopicProperty ServiceType = new TopicProperty("SV_TY");
        public static readonly TopicProperty ServiceHandler = new TopicProperty("SV_HO");
        public static readonly TopicProperty ServiceHandlerClass = new TopicProperty("SV_HC");
        public static readonly TopicProperty ServiceTimeout = new TopicProperty("SV_TO");
        public static readonly TopicProperty ServiceTargetTopic = new TopicProperty("SV_TT");
        public static readonly TopicProperty ServiceHeaders = new TopicProperty("SV_HD");
        public static readonly TopicProperty SlaveMasterTopic = new TopicProperty("SD_MT");
        public static readonly TopicProperty RoutingHandler = new TopicProperty("RO_HO");
        public static readonly TopicProperty RoutingHandlerClass = new TopicProperty("RO_HC");
        public static readonly TopicProperty NotifyMetadataCaching = new TopicProperty("TN_MC");
        public static readonly TopicProperty NotifyAllTopics = new TopicProperty("TN_NA");
    }
}
