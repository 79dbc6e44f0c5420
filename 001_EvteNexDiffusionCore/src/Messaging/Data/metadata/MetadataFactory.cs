using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging.Data.metadata.@record;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// A factory class for metadata objects.
    /// </summary>
    public static class MetadataFactory
    {
        /// <summary>
        /// Creates a new <code>IMMessage</code> object.
        /// </summary>
        /// <param name="name">The name of the message metadata.</param>
        /// <param name="topicDataType">Valid values are <code>TopicDataType.RECORD</code> or
        /// <code>TopicDataType.PAGED_RECORD</code></param>
        /// <returns>An <code>IMMessage</code> object.</returns>
        public static IMMessage NewMetadata(string name, TopicDataType topicDataType)
        {
            // A null type is rejected before ToString is called on it.
            if (topicDataType == null)
            {
                throw new DiffusionAPIException("Null topic data type.");
            }
            // Only record and paged-record topics can be modelled. Both produce the same
            // record-message metadata.
            if (topicDataType.ToString() == TopicDataType.RECORD || topicDataType.ToString() == TopicDataType.PAGED_RECORD)
            {
                return new MRecordMessage(name);
            }
            throw new DiffusionAPIException(string.Format("Metadata modelling of type '{0}' is not supported.", topicDataType));
        }

        /// <summary>
        /// Creates a new <code>IMRecord</code> object.
        /// </summary>
        /// <param name="name">The name of the record.</param>
        /// <returns>An <code>IMRecord</code> object.</returns>
        public static IMRecord NewRecordMetadata(string name)
        {
            // Wraps the record in a fresh message-metadata object named "Message" and returns the
            // record added to it.
            IMMessage metadata = NewMetadata("Message", TopicDataType.Record);
            return metadata.AddRecord(name);
        }

        /// <summary>
        /// Creates a new <code>IMField</code> object using one of the base data types.
        /// </summary>
        /// <param name="dataType">Valid values are <code>MDataType.String, MDataType.DecimalString</code> or <code>MDataType.IntegerString</code></param>
        /// <returns>An <code>IMField</code> object.</returns>
        public static IMField NewFieldMetadata(MDataType dataType)
        {
            IMField field;
            // Every field is named "Field". Any type other than the three string types is
            // rejected.
            if (dataType == MDataType.String)
            {
                field = new MFieldString("Field", null, null);
            }
            else if (dataType == MDataType.DecimalString)
            {
                field = new MFieldDecimalString("Field", null, null);
            }
            else if (dataType == MDataType.IntegerString)
            {
                field = new MFieldIntegerString("Field", null, null);
            }
            else
            {
                throw new DiffusionAPIException("Unsupported data type: " + dataType);
            }
            return field;
        }

        /// <summary>
        /// Creates a new <code>IMField</code> object with a custom data type.
        /// </summary>
        /// <param name="handler">The handler for the custom data type.</param>
        /// <returns>An <code>IMField</code> object.</returns>
        public static IMField NewCustomFieldMetadata(ICustomFieldHandler handler)
        {
            if (handler == null)
            {
                throw new DiffusionAPIException("Handler not specified.");
            }
            // The handler is required, while the other two arguments are passed as null.
            return new MFieldCustomString("Field", null, null, handler);
        }

        /// <summary>
        /// XML encoding of metadata; not supported.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <returns>Always null.</returns>
        public static string EncodeAsXml(IMNode metadata)
        {
            return EncodeAsXml(metadata, false);
        }

        /// <summary>
        /// XML encoding of metadata; not supported.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <param name="format">Ignored.</param>
        /// <returns>Always null.</returns>
        public static string EncodeAsXml(IMNode metadata, bool format)
        {
            // Always null whatever the arguments, so callers must handle a null result.
            return null;
        }

        /// <summary>
        /// XML decoding of metadata; not supported.
        /// </summary>
        /// <param name="xml">The xml string.</param>
        /// <returns>Always null.</returns>
        public static IMNode DecodeFromXml(string xml)
        {
            return null;
        }
    }
}
