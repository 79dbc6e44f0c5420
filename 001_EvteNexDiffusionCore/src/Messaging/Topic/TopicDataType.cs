using System;
using System.Collections.Generic;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>Topic data type.<br />
    /// This is constant when loaded from message headers, but of course may not be known until message is fully parsed.
    /// </summary>
    public class TopicDataType
    {
        /// <summary>
        /// Filled lazily on first lookup instead of at static initialisation; the null check is not
        /// synchronised.
        /// </summary>
        private static Dictionary<string, TopicDataType> _theEnumsByTypeCode;

        /// <summary>No data.</summary>
        public static readonly TopicDataType None = new TopicDataType("N", "None");

        /// <summary>Opaque data only.</summary>
        public static readonly TopicDataType SingleValue = new TopicDataType("S", "Single");

        /// <summary>Record based data.</summary>
        public static readonly TopicDataType Record = new TopicDataType("R", "Record");

        /// <summary>Google protocol buffer data.</summary>
        public static readonly TopicDataType ProtocolBuffer = new TopicDataType("G", "Google protocol buffer");

        /// <summary>Custom data.</summary>
        public static readonly TopicDataType Custom = new TopicDataType("U", "Custom");

        /// <summary>Slave data.</summary>
        /// <remarks>Topic is slaved off a given topic in the topic tree.</remarks>
        public static readonly TopicDataType Slave = new TopicDataType("SD", "Slave");

        /// <summary>Service topic.</summary>
        public static readonly TopicDataType Service = new TopicDataType("SV", "Service");

        /// <summary>Paged String data.</summary>
        public static readonly TopicDataType PagedString = new TopicDataType("PS", "Paged string");

        /// <summary>Paged Record data.</summary>
        public static readonly TopicDataType PagedRecord = new TopicDataType("PR", "Paged record");

        /// <summary>Topic Notify data.</summary>
        /// <remarks>Used to propagate a topic's existence to one or more client nominated as topic notifiers.</remarks>
        public static readonly TopicDataType TopicNotify = new TopicDataType("TN", "Topic Notify");

        /// <summary>Routing topic.</summary>
        /// <remarks>Used to route requests on to other client sessions.</remarks>
        public static readonly TopicDataType Routing = new TopicDataType("RO", "Routing");

        /// <summary>Child Group topic.</summary>
        /// <remarks>Used to subscribe to all children of a designated topic.</remarks>
        public static readonly TopicDataType ChildList = new TopicDataType("C", "Child");

        /// <summary> RemoteControl Macro topic</summary>
        public static readonly TopicDataType RemoteControl = new TopicDataType("RC", "Remote control");

        /// <summary> RemoteService Macro topic</summary>
        public static readonly TopicDataType RemoteService = new TopicDataType("RS", "Remote service");

        /// <summary> RemoteControl Relay topic</summary>
        public static readonly TopicDataType RemoteControlRelay = new TopicDataType("RCR", "Remote control relay");

        /// <summary> RemoteService Relay topic</summary>
        public static readonly TopicDataType RemoteServiceRelay = new TopicDataType("RSR", "Remote service relay");

        /// <summary>The unique code used to identify this data type.</summary>
        /// <returns>Type code.</returns>
        public string Code { get; private set; }

        /// <summary>The human readable description of the type.</summary>
        /// <returns>Type description.</returns>
        public string Description { get; private set; }

        /// <summary>
        /// Private so the static fields are the only instances, and reference comparison between
        /// types is valid.
        /// </summary>
        private TopicDataType(String code, String description)
        {
            Code = code;
            Description = description;
        }

        /// <summary>Lookup the topic data type by type code.</summary>
        /// <param name="code">The code in question.</param>
        /// <returns>Value referenced by the given type code.</returns>
        public static TopicDataType GetByTypeCode(String code)
        {
            Initialise();

            // An unknown code throws KeyNotFoundException; a null code throws
            // ArgumentNullException.
            return _theEnumsByTypeCode[code];
        }

        private static void Initialise()
        {
            if (_theEnumsByTypeCode == null)
            {
                // Every type must be listed here to be found by code; codes must be unique or the
                // initializer throws ArgumentException.
                _theEnumsByTypeCode = new Dictionary<String, TopicDataType>
                                          {
                                              {None.Code, None},
                                              {SingleValue.Code, SingleValue},
                                              {Record.Code, Record},
                                              {ProtocolBuffer.Code, ProtocolBuffer},
                                              {Custom.Code, Custom},
                                              {Slave.Code, Slave},
                                              {Service.Code, Service},
                                              {PagedString.Code, PagedString},
                                              {PagedRecord.Code, PagedRecord},
                                              {TopicNotify.Code, TopicNotify},
                                              {Routing.Code, Routing},
                                              {ChildList.Code, ChildList},
                                              {RemoteControl.Code, RemoteControl},
                                              {RemoteService.Code, RemoteService},
                                              {RemoteControlRelay.Code, RemoteControlRelay},
                                              {RemoteServiceRelay.Code, RemoteServiceRelay}
                                          };
            }
        }
    }
}
