using System.Runtime.Serialization;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// <para>Classes that implement this interface can be supplied to the 
    /// <see cref="IMRecord.AddCustomField(string, Multiplicity, ICustomFieldHandler)"/> 
    /// method when creating a metadata definition.
    /// </para><para/>
    /// The user can extend this class to provide custom validation of data that is associated
    /// with a field in a topic message.
    /// For example, the class could attempt to parse the data as an XML fragment, or could
    /// apply some user defined regular expression to check the validity of the data.
    /// </summary>
    public interface ICustomFieldHandler : ISerializable
    {
        /// <summary>
        /// The data initially associated with this field, whenever a new topic message is created or published.
        /// </summary>
        object InitialDefaultValue { get; set; }

        /// <summary>
        /// Converts raw data into this field's value.
        /// </summary>
        object Parse(object obj);

        /// <summary>
        /// Compares two values of this field using the handler's own rules rather than reference
        /// equality.
        /// </summary>
        bool AreEqual(object source, object target);


    }
}
