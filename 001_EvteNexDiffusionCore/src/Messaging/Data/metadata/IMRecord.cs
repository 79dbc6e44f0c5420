using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// <para>
    /// Represents a record in the <see cref="IMMessage"/>. All record metadata is defined as 
    /// an <see cref="IMRecord"/> instance, which is a subclass of <see cref="IMNode"/>.
    /// </para><para/>
    /// The <see cref="IMRecord"/> instance can have many <see cref="IMNode"/> instances that act as children.
    /// </para>
    /// <para>
    /// The record,message hierarchy is defined by the configuration in the individual nodes.
    /// So, to create a message definition, you start with a root <see cref="IMMessage"/> instance to add 
    /// child <see cref="IMField"/> or <see cref="IMRecord"/> instances to. You can nest children on any node 
    /// that is a record type.
    /// </para>
    /// <para>
    /// If in the nested record hierarchy, only record nodes [<see cref="IMRecord"/> or <see cref="IMMessage"/>] are 
    /// multi-valued. All field nodes are self-contained and therefore this nesting ends. Please see <see cref="IMMessage"/> 
    /// for more information about nested records.
    /// </para>
    /// </para><para/>
    /// <see cref="IMRecord"/> instances are used to create <see cref="TopicData"/> instances that can used to 
    /// publish updates to a server.
    /// </para>
    /// The metadata is serialised as an xml string in the <see cref="MetadataMessageHeaderTransformerImpl.MetadataMap"/>
    /// implementation when client specific metadata is added to a message that has been sent to a topic in the server..
    /// </para>
    public interface IMRecord : IMNode, ISerializable
    {
        /// <summary>
        /// The list of child nodes associated with this record.
        /// </summary>
        List<IMNode> ChildNodes { get; }

        /// <summary>
        /// Gets the number of child nodes in this record.
        /// </summary>
        int ChildCount { get; }

        /// <summary>
        /// Create a new child node of type <see cref="RecordType"/> and add it to this record.
        /// </summary>
        /// <param name="name">The name for the record.</param>
        /// <returns>The added <see cref="IMRecord"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg name is not valid.</exception>
        IMRecord AddRecord(string name);

        /// <summary>
        /// Create a new child node of type <see cref="RecordType"/> and
        /// <see cref="Multiplicity"/> and add it to the list of children.
        /// </summary>
        /// <param name="name">The name for the record</param>
        /// <param name="multiplicity">The multiplicity of this record</param>
        /// <returns>The added <see cref="IMRecord"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg name is not valid.</exception>
        IMRecord AddRecord(string name, Multiplicity multiplicity);

        /// <summary>
        /// Create a new node of type <see cref="MDataType.String"/> and add it to this record.
        /// </summary>
        /// <param name="name">The name of this field</param>
        /// <returns>The added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddField(string name);

        /// <summary>
        /// Create a new node of type <see cref="MDataType.String"/> and <see cref="Multiplicity"/> and add it to the list of children.
        /// </summary>
        /// <param name="name">The name of this field</param>
        /// <param name="multiplicity">The multiplicity of this field</param>
        /// <returns>The added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddField(string name, Multiplicity multiplicity);

        /// <summary>
        /// Create a new node of type <see cref="MDataType"/> and add it to this record.
        /// </summary>
        /// <param name="name">The name of this field</param>
        /// <param name="dataType">The dataType of this field</param>
        /// <returns>The added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddField(string name, MDataType dataType);

        /// <summary>
        /// Create a new node of type <see cref="MDataType"/> and <see cref="Multiplicity"/> and add it to the list of children.
        /// </summary>
        /// <param name="name">The name of this field</param>
        /// <param name="dataType">The dataType of this field</param>
        /// <param name="multiplicity">The multiplicity of this field</param>
        /// <returns>The added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddField(string name, MDataType dataType, Multiplicity multiplicity);

        /// <summary>
        /// Create a new custom field and add it to the list of children.
        /// </summary>
        /// <param name="name">The name of the field to be created</param>
        /// <param name="multiplicity">The multiplicity of the field</param>
        /// <param name="handler">The <see cref="ICustomFieldHandler"/> for the field</param>
        /// <returns>The added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddCustomField(string name, Multiplicity multiplicity, ICustomFieldHandler handler);


        /// <summary>
        /// Create a new custom field and add it to the list of children.
        /// </summary>
        /// <param name="name">The name of the field to be created</param>
        /// <param name="multiplicity">The multiplicity of the field</param>
        /// <param name="handler">The fully qualified class name of the handler</param>
        /// <returns>the added <see cref="IMField"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if arg <code>name</code> is not valid.</exception>
        IMField AddCustomField(string name, Multiplicity multiplicity, string handler);

        /// <summary>
        /// Lookup of a direct child by name. GetRecord and GetField each return only their own
        /// kind.
        /// </summary>
        IMRecord GetRecord(string name);

        IMField GetField(string name);

        /// <summary>
        /// Child at the given position in ChildNodes, so the index must be from 0 to ChildCount
        /// minus 1.
        /// </summary>
        IMNode GetChild(int index);

    }
}
