using System.Runtime.Serialization;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// <para>
    /// Represents a field in an <see cref="IMRecord"/>. All field metadata is defined as an 
    /// implementation of this interface.
    /// </para>
    /// <para>
    /// A field will have a unique identifier amongst its sibling nodes in the record or message 
    /// that it belongs to. In other words, all child nodes in a record will represent the 
    /// metadata for that record as a children list, and so all unique identifiers of the child nodes 
    /// in that field will also be unique among themselves.
    /// </para><para/>
    /// A field has a fixed type as defined by <see cref="MDataType"/>.
    /// </summary>
    public interface IMField : IMNode, ISerializable
    {
        /// <summary>
        /// The type of record represented by this node.
        /// </summary>
        MDataType DataType { get; }

        /// <summary>
        /// Sets the default value of this field.
        /// </summary>
        /// <param name="value">The value to set the default value to.</param>
        void SetDefaultValue (object value);

        /// <summary>
        /// Gets the default value for this field.
        /// </summary>
        object DefaultValue { get; }

        /// <summary>
        /// The decimal point precision for this field.
        /// </summary>
        int Scale { get; set; }

        /// <summary>
        /// Indicates whether or not a value is allowed to be entered into this field.
        /// </summary>
        bool AllowsEmpty { get; set; }

        /// <summary>
        /// Gets the <see cref="ICustomFieldHandler"/> instance associated with this field.
        /// </summary>
        ICustomFieldHandler CustomFieldHandler { get; }
    }
}
