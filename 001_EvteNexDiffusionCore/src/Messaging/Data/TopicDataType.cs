/*
 * Defines a fixed set of topic data types, each instance pairing a numeric DataType value with a
 * short string type code and a readable description. The constructor is private, so the static
 * readonly instances at the end of the class are the only values that exist. Each instance stores
 * its DataType in InternalEnum, which it inherits from AdvancedEnum. The plain static string
 * fields repeat some of the codes so that callers can compare a bare string without holding an
 * instance. ToString returns the code, so an instance prints as its code.
 */
using System;
using EvteNex.DiffusionCore.ExtensionMethods;

namespace EvteNex.DiffusionCore.Messaging.Data
{
	public class TopicDataType : AdvancedEnum<TopicDataType>
	{
		#region Enum stuff

		/// <summary>
		/// Numeric identity of each type, numbered 0x00 to 0x0F without gaps. Each instance below
		/// carries exactly one of these values.
		/// </summary>
		public enum DataType
		{
			NONE = 0x00,
			SINGLE_VALUE = 0x01,
			RECORD = 0x02,
			PROTOCOL_BUFFER = 0x03,
			CUSTOM = 0x04,
			SLAVE = 0x05,
			SERVICE = 0x06,
			PAGED_STRING = 0x07,
			PAGED_RECORD = 0x08,
			TOPIC_NOTIFY = 0x09,
			ROUTING = 0x0A,
			CHILD_LIST = 0x0B,
			REMOTE_CONTROL = 0x0C,
			REMOTE_SERVICE = 0x0D,
			REMOTE_CONTROL_RELAY = 0x0E,
			REMOTE_SERVICE_RELAY = 0x0F
		}

		#endregion

		/// <summary>
		/// Bare type codes. Each one matches the TypeCode of the like-named instance; for example,
		/// PROTOCOL_BUFFER "G" matches ProtocolBuffer. These are ordinary static fields, so no
		/// instance is needed to read them.
		/// </summary>
		public static string PROTOCOL_BUFFER = "G";
		public static string CUSTOM = "U";
		public static string RECORD = "R";
		public static string SINGLE_VALUE = "S";
		public static string CHILD_LIST = "C";
		public static string DIFF = "D";
		public static string PAGED_STRING = "PS";
		public static string PAGED_RECORD = "PR";
		public static string NONE = "N";

		/// <summary>
		/// Short code of one to three letters. No two instances below share a code.
		/// </summary>
		public string TypeCode { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// The type code, which callers compare with the string constants above.
		/// </summary>
		public override string ToString()
		{
			return TypeCode;
		}

		/// <summary>
		/// Private, so the static instances below make up the whole set of values.
		/// </summary>
		private TopicDataType(DataType type, string typeCode, string description)
		{
			this.InternalEnum = type;
			this.TypeCode = typeCode;
			this.Description = description;
		}

		/// <summary>
		/// The second argument is the code that ToString returns and that the string fields above
		/// repeat. For example, None's "N" equals NONE.
		/// </summary>
		public static readonly TopicDataType None = new TopicDataType(DataType.NONE, "N", "None");
		public static readonly TopicDataType SingleValue = new TopicDataType(DataType.SINGLE_VALUE, "S", "Single");
		public static readonly TopicDataType Record = new TopicDataType(DataType.RECORD, "R", "Record");
		public static readonly TopicDataType ProtocolBuffer = new TopicDataType(DataType.PROTOCOL_BUFFER, "G", "Google protocol buffer");
		public static readonly TopicDataType Custom = new TopicDataType(DataType.CUSTOM, "U", "Custom");
		public static readonly TopicDataType Slave = new TopicDataType(DataType.SLAVE, "SD", "Slave");
		public static readonly TopicDataType Service = new TopicDataType(DataType.SERVICE, "SV", "Service");
		public static readonly TopicDataType PagedString = new TopicDataType(DataType.PAGED_STRING, "PS", "Paged string");
		public static readonly TopicDataType PagedRecord = new TopicDataType(DataType.PAGED_RECORD, "PR", "Paged record");
		public static readonly TopicDataType TopicNotify = new TopicDataType(DataType.TOPIC_NOTIFY, "TN", "Topic Notify");
		public static readonly TopicDataType Routing = new TopicDataType(DataType.ROUTING, "RO", "Routing");
		public static readonly TopicDataType ChildList = new TopicDataType(DataType.CHILD_LIST, "C", "Child");
		public static readonly TopicDataType RemoteControl = new TopicDataType(DataType.REMOTE_CONTROL, "RC", "Remote control");
		public static readonly TopicDataType RemoteService = new TopicDataType(DataType.REMOTE_SERVICE, "RS", "Remote service");
		public static readonly TopicDataType RemoteControlRelay = new TopicDataType(DataType.REMOTE_CONTROL_RELAY, "RCR", "Remote control");
		public static readonly TopicDataType RemoteServiceRelay = new TopicDataType(DataType.REMOTE_SERVICE_RELAY, "RSR", "Remote service");
	}
}
