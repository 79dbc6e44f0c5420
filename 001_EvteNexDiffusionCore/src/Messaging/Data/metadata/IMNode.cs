using System.Runtime.Serialization;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
    /// <summary>
    /// <para>
    /// An instance of a node is either a <see cref="MField"/> or a <see cref="MRecord"/>. 
    /// A node represents the fields or records that define NH metadata.
    /// </para>
    /// <para>
    /// A node consists of a: <br/>
    /// <list>
    ///  <item>1. Name tag</item>
    ///  <item>2. Type</item>
    ///  <item>3. Multiplicity</item>
    /// </list> Field types other than <see cref="RecordType"/> define the specific values that a 
    /// field can have (e.g. long, decimal, IPAddress, etc).
    /// </para><para/>
    /// If a node instance of type <see cref="RecordType"/> then it can have child nodes, which effectively 
    /// define a record nested within another record.
    /// </summary>
    public interface IMNode : ISerializable
    {
        /// <summary>
        /// The name of this node.
        /// </summary>
        string Name { get; }

        /// The full name of this node, built from the names all its ancestors.
        string FullName { get; }

        /// <summary>
        /// Kind tests for this node.
        /// </summary>
        bool IsField { get; }

        /// <summary>
        /// A message node is itself a record, since IMMessage extends IMRecord.
        /// </summary>
        bool IsRecord { get;  }

        bool IsMessage { get; }

        /// <summary>
        /// How many values this node may hold.
        /// </summary>
        Multiplicity Multiplicity { get; }

        /// <summary>
        /// Parent record of this node.
        /// </summary>
        IMRecord Parent { get; }

        /// <summary>
        /// The root message definition that this node belongs to.
        /// </summary>
        IMMessage Message { get; }
    }
}
