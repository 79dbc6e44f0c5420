using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>A container of topic definition attributes.</summary>
    [Serializable]
    public class TopicDefinition
    {
        /// <summary>Topic data type.</summary>
        /// <returns>Topic data type.</returns>
        public TopicDataType Type { get { return theType; } }

        /// <summary>Metadata elements.</summary>
        /// <returns>Metadata elements.</returns>
        public IMNode Metadata { get; set; }

        /// <summary>
        /// Type is never null; a null passed to the constructor becomes TopicDataType.None.
        /// </summary>
        private readonly TopicDataType theType;
        private readonly Dictionary<TopicProperty, Object> theProperties;

        /// <summary>Topic definition containing a topic data type. The definition will be empty of generic properties and metadata. 
        /// Generic properties and metadata may still be added.</summary>
        /// <param name="type">Type of the topic.</param>
        public TopicDefinition(TopicDataType type) : this(type, null, null) { }

        /// <summary>Topic definition containing a topic data type and generic properties. The definition will be without
        /// metadata. Generic properties may still be added.</summary>
        /// <param name="type">Type of the topic.</param>
        /// <param name="properties">Topic properties.</param>
        public TopicDefinition(TopicDataType type, Dictionary<TopicProperty, Object> properties) : this(type, properties, null) { }

        /// <summary>Topic definition containing a topic data type and metadata. The definition will be empty of
        /// generic properties. Generic properties may still be added.</summary>
        /// <param name="type">Type of the topic.</param>
        public TopicDefinition(TopicDataType type, IMNode metadata) : this(type, null, metadata) { }

        /// <summary>Topic definition containing topic data type, generic properties and metadata.</summary>
        /// <param name="type">Topic data type.</param>
        /// <param name="properties">Topic properties. This will be defensively copied. This parameter may be null.</param>
        /// <param name="metadata">Metadata.</param>
        public TopicDefinition(TopicDataType type, Dictionary<TopicProperty, Object> properties, IMNode metadata)
        {
            theType = type != null ? type : TopicDataType.None;
            theProperties = properties == null ?
                new Dictionary<TopicProperty, Object>() :
                new Dictionary<TopicProperty, Object>(properties);
            Metadata = metadata;
        }

        /// <summary>Set a generic property.</summary>
        /// <param name="property">Property.</param>
        /// <param name="value">Value.</param>
        public void SetProperty(TopicProperty property, Object value)
        {
            // Add throws ArgumentException if the property is already set; values cannot be
            // overwritten through this method.
            theProperties.Add(property, value);
        }

        /// <summary>Set a list property.</summary>
        /// <param name="property">Property.</param>
        /// <param name="list">Chain of property values.</param>
        public void SetProperty(TopicProperty property, List<String> list)
        {
            // Lists are stored as one delimited string, so items containing the delimiter cannot
            // be told apart when read back with GetListProperty.
            SetProperty(property, String.Join(MessageBase.LIST_DELIMITER_STRING, list));
        }

        /// <summary>Set a list property.</summary>
        /// <param name="property">Property.</param>
        /// <param name="list">Chain of property values.</param>
        public void SetListProperty(TopicProperty property, params string[] list)
        {
            SetProperty(property, String.Join(MessageBase.LIST_DELIMITER_STRING, list));
        }

        /// <summary>Get a given common property's value. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value or null if the property is not present.</returns>
        public Object GetProperty(TopicProperty property)
        {
            Object aValue;
            return theProperties.TryGetValue(property, out aValue) ? aValue : null;
        }

        /// <summary>Get a given common property's value as a string. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as a string or null if the property is not present.</returns>
        public String GetStringProperty(TopicProperty property)
        {
            Object aValue = GetProperty(property);
            if (aValue == null)
            {
                return null;
            }

            return aValue.ToString();
        }

        /// <summary>Get a given common property's value as an integer. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as an integer or null if the property is not present.</returns>
        public int? GetIntegerProperty(TopicProperty property)
        {
            Object aValue = GetProperty(property);
            if (aValue == null)
            {
                return null;
            }
            if (aValue is int)
            {
                return (int)aValue;
            }

            try
            {
                // A value stored as another type is converted through its string form; for example
                // a long 42 becomes "42" and then 42.
                return System.Convert.ToInt32(aValue.ToString());
            }
            catch (Exception)
            {
                // Numbers outside the int range also land here as parse errors.
                throw new DiffusionAPIException(String.Format(
                    "Topic definition property '{0}' has a value '{1}' which cannot be parsed to an integer.", property, aValue));
            }
        }

        /// <summary>Get a given common property's value as a long. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as a long or null if the property is not present.</returns>
        public long? GetLongProperty(TopicProperty property)
        {
            Object aValue = GetProperty(property);
            if (aValue == null)
            {
                return null;
            }
            if (aValue is long)
            {
                return (long)aValue;
            }

            try
            {
                return System.Convert.ToInt64(aValue.ToString());
            }
            catch (Exception)
            {
                throw new DiffusionAPIException(String.Format(
                    "Topic definition property '{0}' has a value '{1}' which cannot be parsed to a long.", property, aValue));
            }
        }

        /// <summary>Get a given common property's value as a byte. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as a byte or null if the property is not present.</returns>
        public byte? GetByteProperty(TopicProperty property)
        {
            Object aValue = GetProperty(property);
            if (aValue == null)
            {
                return null;
            }
            if (aValue is byte)
            {
                return (byte)aValue;
            }

            try
            {
                return System.Convert.ToByte(aValue.ToString());
            }
            catch (Exception)
            {
                throw new DiffusionAPIException(String.Format(
                    "Topic definition property '{0}' has a value '{1}' which cannot be parsed to a byte.", property, aValue));
            }
        }

        /// <summary>Get a given common property's value as a boolean. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as a boolean or null if the property is not present.</returns>
        public bool? GetBooleanProperty(TopicProperty property)
        {
            Object aValue = GetProperty(property);
            if (aValue == null)
            {
                return null;
            }
            if (aValue is bool)
            {
                return (bool)aValue;
            }

            // Only "True" and "False" are accepted, in any letter case; anything else throws
            // FormatException unwrapped, unlike the numeric getters.
            return System.Convert.ToBoolean(aValue.ToString());
        }

        /// <summary>Get a given common property's value as a list. This will be null if the property is not present.</summary>
        /// <param name="property">Required property.</param>
        /// <returns>The given property value as a list or null if the property is not present.</returns>
        public string[] GetListProperty(TopicProperty property)
        {
            String aValue = GetStringProperty(property);
            // An empty string comes back as one empty element, not an empty array.
            return aValue != null ? aValue.Split(MessageBase.LIST_DELIMITER_CHAR) : null;
        }

        /// <summary>Return all of the generic common properties.</summary>
        /// <returns>All common properties.</returns>
        public Dictionary<TopicProperty, Object> GetProperties()
        {
            // Returns a shallow copy; callers can change the dictionary but share the value
            // objects.
            return theProperties.Select(x => x).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>Add a collection of common properties.</summary>
        /// <param name="properties">Common properties.</param>
        public void SetProperties(Dictionary<TopicProperty, Object> properties)
        {
            // Throws on the first key that already exists, after the earlier entries have been
            // added.
            properties.ToList().ForEach(x => theProperties.Add(x.Key, x.Value));
        }

        public override string ToString()
        {
            StringBuilder aBuilder = new StringBuilder();
            // Properties prints the dictionary's type name, not its entries.
            aBuilder.AppendFormat("Type = {0}, Metadata = {1}, Properties = {2}",
                theType, Metadata != null ? MetadataFactory.EncodeAsXml(Metadata) : "?", theProperties);

            return aBuilder.ToString();
        }
    }
}
