using System.Runtime.Serialization;
using System.Xml;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata {
  /// <summary>
  /// The default implementation of IMNode
  /// </summary>
  public abstract class MNodeImpl : IMNode, ISerializable {
    /// <summary>
    /// Construct an MNodeImpl - normally called indirectly via the object
    /// construction for its subclasses.
    /// </summary>
    /// <param name="name">the name of the node</param>
    /// <param name="parent">the parent node of this node</param>
    /// <param name="multiplicity">The multiplicity of this node</param>
    protected MNodeImpl(string name, MRecordImpl parent, Multiplicity multiplicity) {
      Name = name;
      // Parent is null only for a message root, since MMessageImpl passes null.
      Parent = parent;
      Multiplicity = multiplicity;
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context) {
    }

    #region IMNode Members

    /// <summary>
    /// Returns the name of the node.
    /// </summary>
    /// <remarks>
    /// Note that if this node is actually an field within a record, this name
    /// will not include the record name. See <see cref="FullName"/>.
    /// </remarks>
    public string Name {
      get;
      set;
    }

    /// <summary>
    /// Returns the full name of this node.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="Name"/>, the full name of this node is prefixed with
    /// the name of its parent and a dot, if the node has a parent.
    /// </remarks>
    public string FullName {
      get {
        // Only the immediate parent's Name is used, not its FullName. Field "price" in record
        // "quote" gives "quote.price".
        return Parent == null? Name : Parent.Name + "." + Name;
      }
    }

    /// <summary>
    /// Exposes the white-box 'field node' property of this metadata node
    /// </summary>
    public virtual bool IsField {
      // Records and messages override these getters with fixed values. A value set there is stored
      // but never reported.
      get;
      set;
    }

    /// <summary>
    /// Exposes the white-box 'record node' property of this metadata node
    /// </summary>
    public virtual bool IsRecord {
      get;
      set;
    }

    /// <summary>
    /// Exposes the white-box 'message node' property of this metadata node
    /// </summary>
    public virtual bool IsMessage {
      get;
      set;
    }

    /// <summary>
    /// Gets the multiplicity of this node.
    /// </summary>
    /// <remarks>
    /// The multiplicity of a node determines how many instances of that node
    /// that topic messages should have. Fields have multiplicity Multiplicity.SINGLE,
    /// Multiplicity.OPTIONAL, Multiplicity.N or Multiplicity.VARIABLE.
    /// 
    /// Records have multiplicity Multiplicity.OPTIONAL, Multiplicity.N or 
    /// Multiplicity.VARIABLE (SINGLE is not allowed).
    /// </remarks>
    /// <see cref="T:Multiplicity"/>
    public Multiplicity Multiplicity {
      // This is null for a message root, whose constructor passes no multiplicity.
      get;
      set;
    }

    /// <summary>
    /// Accesses the parent of this node
    /// </summary>
    public IMRecord Parent {
      get;
      set;
    }

    /// <summary>
    /// Access the message that encloses this record structurally.
    /// </summary>
    public IMMessage Message {
      // Walks up the parents until a node reports IsMessage. A parentless node that is not a
      // message makes Parent null here and throws.
      get { return IsMessage? this as IMMessage : Parent.Message; }
    }

    #endregion

    /// <summary>
    /// Constructs the XML representation of this node.
    /// </summary>
    /// <returns>the XML node representing this node.</returns>
    public virtual XmlNode ToXmlObject() {
      return null;
    }
  }
}
