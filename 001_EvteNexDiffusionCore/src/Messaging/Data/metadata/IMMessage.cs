namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// <para>
    /// All metadata is defined with a record. The highest level or root metadata record that a client receives 
    /// from a server defines a message. Therefore, there is only one metadata message per topic specification that 
    /// is sent back from the server to a client.
    /// </para><para/>
    /// A message is defined by a collection of nested records and fields.
    /// </summary>
    public interface IMMessage : IMRecord
    {
        /// <summary>
        /// Defines the type of data that will be carried in a <see cref="TopicMessage"/>.
        /// </summary>
        TopicDataType TopicDataType { get; set; }
    }
}
