using System;
using System.Collections.Generic;
using System.Linq;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata {
  /// <summary>
  /// An implementation of the  <see cref="IMRecord"/> interface.
  ///  </summary>
  public abstract class MRecordImpl : MNodeImpl, IMRecord {
    /// <summary>
    /// Construct an MRecordImpl. This method is normally only called indirectly
    /// via the constructors of each of this class's subclasses.
    /// </summary>
    /// <param name="name">name of this record</param>
    /// <param name="parent">parent node of this record</param>
    /// <param name="multiplicity">multiplicity of this node (may be null)
    /// </param>
    protected MRecordImpl(string name, MRecordImpl parent, Multiplicity multiplicity) : base(name, parent, multiplicity) {
    }

    /// <summary>
    /// Default Multiplicity of any child of this record - may change as a result
    /// of context changes.
    /// </summary>
    protected abstract Multiplicity DefaultChildMultiplicity {
      // Used whenever an Add method receives a null multiplicity.
      get;
    }

    /// <summary>
    /// Default data type of any child of this record - may change as a result
    /// of context changes.
    /// </summary>
    protected MDataType DefaultDataType {
      // Substituted when AddField is given MDataType.None.
      get { return MDataType.String; }
    }

    /// <summary>
    /// Child order matters: the subclass checks inspect the last child and the next sibling. Names
    /// in the list are trimmed and unique across records and fields.
    /// </summary>
    private readonly List<MNodeImpl> theChildren = new List<MNodeImpl>();

    public override bool IsRecord {
      get { return true; }
      set { base.IsRecord = value; }
    }

    public override bool IsField {
      get { return false; }
      set { base.IsField = value; }
    }

    public override bool IsMessage {
      get { return false; }
      set { base.IsMessage = value; }
    }

    public override string ToString() {
      return "Record: " + Name;
    }

    #region IMRecord Members

    public List<IMNode> ChildNodes {
      // Returns a copy, so adding or removing entries does not change this record. The nodes
      // themselves are shared.
      get { return new List<IMNode>(theChildren); }
    }

    /// <summary>
    /// Throws an exception if:
    /// 1) This record already has an IMRecord child with the given name
    /// 2) This record's child list is not empty and its last child has a
    /// variable multiplicity
    /// </summary>
    /// <param name="name">Name of record to be checked.</param>
    /// <param name="multiplicity">Multiplicity of record to be checked.</param>
    protected abstract void CheckAddRecord(string name, Multiplicity multiplicity);

    /// <summary>
    /// Creates a new IMRecord to be contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMRecord.</param>
    /// <param name="multiplicity">Multiplicity of new IMRecord.</param>
    /// <returns>A new IMRecord to be contained in this IMRecord.</returns>
    protected abstract MRecordImpl CreateRecord(string name, Multiplicity multiplicity);

    /// <summary>
    /// Creates and returns a new IMRecord contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMRecord.</param>
    /// <returns>A new IMRecord to be contained in this IMRecord.</returns>
    public IMRecord AddRecord(string name) {
      return AddRecord(name, null);
    }

    /// <summary>
    /// If multiplicity is null then the default multiplicity will be used
    /// instead - this is often the most desirable behaviour. If you really want
    /// to create a record with null multiplicity, rethink.
    /// </summary>
    public IMRecord AddRecord(string name, Multiplicity multiplicity) {
      // The default is resolved and the name trimmed and checked first, so the subclass check sees
      // the final values. The child is added only after checking and creation succeed, so a
      // failure leaves the list unchanged.
      Multiplicity m = multiplicity ?? DefaultChildMultiplicity;
      string n = ValidateChildName(name);
      CheckAddRecord(n, m);
      MRecordImpl child = CreateRecord(n, m);
      theChildren.Add(child);
      return child;
    }

    /// <summary>
    /// Throws an exception if this record already has an IMField child with
    /// the given name.
    /// </summary>
    /// <param name="name">Name of record to be checked.</param>
    /// <param name="dataType">Data type of field to be checked.</param>
    /// <param name="multiplicity">Multiplicity of field to be checked.</param>
    protected abstract void CheckAddField(string name, MDataType dataType, Multiplicity multiplicity);

    /// <summary>
    /// Creates a new IMField to be contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <param name="dataType">Data type of new IMField.</param>
    /// <param name="multiplicity">Multiplicity of new IMField.</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    protected abstract MFieldImpl CreateField(string name, MDataType dataType, Multiplicity multiplicity);

    /// <summary>
    /// Creates and returns a new IMField contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    public IMField AddField(string name) {
      // None and null both mean "use the default", giving a String field with the default
      // multiplicity.
      return AddField(name, MDataType.None, null);
    }

    /// <summary>
    /// Creates and returns a new IMField contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <param name="multiplicity">Multiplicity of new IMField.</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    public IMField AddField(string name, Multiplicity multiplicity) {
      return AddField(name, MDataType.None, multiplicity);
    }

    /// <summary>
    /// Creates and returns a new IMField contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <param name="dataType">Data type of new IMField.</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    public IMField AddField(string name, MDataType dataType) {
      return AddField(name, dataType, null);
    }

    /// <summary>
    /// If dataType is MDataType.NONE then the default data type will be 
    /// used instead - this is often the most desirable behaviour. If you really
    /// want to create a field with the NONE data type, rethink.
    /// 
    /// If multiplicity is null then the default multiplicity will be used
    /// instead - this is often the most desirable behaviour. If you really want
    /// to create a field with null multiplicity, rethink.
    /// </summary>
    public IMField AddField(string name, MDataType dataType, Multiplicity multiplicity) {
      // For example, AddField("bid") becomes a String field with DefaultChildMultiplicity.
      MDataType d = dataType == MDataType.None? DefaultDataType : dataType;
      Multiplicity m = multiplicity ?? DefaultChildMultiplicity;
      string n = ValidateChildName(name);
      CheckAddField(n, d, m);
      MFieldImpl child = CreateField(n, d, m);
      theChildren.Add(child);
      return child;
    }

    /// <summary>
    /// Creates and returns a new IMField contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <param name="multiplicity">Multiplicity of new IMField.</param>
    /// <param name="handler">A custom field handler that will handle writes to 
    /// this custom field (may not be null!)</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    public IMField AddCustomField(string name, Multiplicity multiplicity, ICustomFieldHandler handler) {
      string n = ValidateChildName(name);
      Multiplicity m = multiplicity ?? DefaultChildMultiplicity;
      // The name is validated first, so a null name or a duplicate is reported before a missing
      // handler.
      if (handler == null) throw new DiffusionAPIException("Custom field handler not specified.");
      // The subclass check still runs with CustomString, but creation bypasses CreateField and
      // builds the custom string field directly.
      CheckAddField(n, MDataType.CustomString, m);
      MFieldImpl child = new MFieldCustomString(n, this, m, handler);
      theChildren.Add(child);
      return child;
    }

    /// <summary>
    /// Creates and returns a new IMField contained in this IMRecord.
    /// </summary>
    /// <param name="name">Name of new IMField.</param>
    /// <param name="multiplicity">Multiplicity of new IMField.</param>
    /// <param name="handler">The full class name of a custom field handler that will handle writes to 
    /// this custom field. The named class must exist in the current project, implement the ICustomRegistrationManager
    /// interface and have a public default constructor.</param>
    /// <returns>A new IMField to be contained in this IMRecord.</returns>
    public IMField AddCustomField(string name, Multiplicity multiplicity, string handler) {
      string n = ValidateChildName(name);
      Multiplicity m = multiplicity ?? DefaultChildMultiplicity;
      // Both null and empty handler names are rejected.
      if (String.IsNullOrEmpty(handler)) throw new DiffusionAPIException("Custom field handler not specified.");
      CheckAddField(n, MDataType.CustomString, m);
      MFieldImpl child = new MFieldCustomString(n, this, m, handler);
      theChildren.Add(child);
      return child;
    }

    /// <summary>
    /// Attempts to find, and return, the first child or descendant node of this record with a
    /// specific name and without specifying multiplicity.
    /// </summary>
    /// <param name="name">Name of node to retrieve</param>
    /// <returns>IMRecord of Node</returns>
    public IMRecord GetRecord(string name) {
      // Only direct children are searched, and null is returned when none matches. Comparison is
      // exact and case-sensitive. Stored names are trimmed, so look them up without surrounding
      // spaces.
      return (from child in theChildren
              where child.IsRecord && child.Name.Equals(name)
              select child)
              .Cast<IMRecord>()
              .FirstOrDefault();
    }

    /// <summary>
    /// Attempts to find, and return, the first child or descendant node of this record with a
    /// specific name and without specifying multiplicity.
    /// </summary>
    /// <param name="name">Name of node to retrieve</param>
    /// <returns>IMField of Node</returns>
    public IMField GetField(string name) {
      return (from child in theChildren
              where child.IsField && child.Name.Equals(name)
              select child)
              .Cast<IMField>()
              .FirstOrDefault();
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Returns the child of this record at the specified index.
    /// </summary>
    /// <param name="index">Index of IMNode to be retrieved</param>
    /// <returns>IMNode of child at given index</returns>
    public IMNode GetChild(int index) {
      try {
        // Index must be between 0 and ChildCount - 1.
        return theChildren[index];
      }
      catch (IndexOutOfRangeException) {
        throw;
      }
    }

    public int ChildCount {
      get { return theChildren.Count; }
    }

    /// <summary>
    /// Returns the index of the child node with the given name within the list
    /// of child nodes of this node, or -1 if there isn't one.
    /// </summary>
    /// <param name="name">Name of child</param>
    /// <returns>Index of the child with the given name</returns>
    public int GetChildIndex(string name) {
      for (int i = 0; i < theChildren.Count; i++) {
        // Records and fields are both matched. Names are unique, so at most one index qualifies.
        if (theChildren[i].Name.Equals(name)) return i;
      }
      return -1;
    }

    /// <summary>
    /// Returns the last child of this node (which may be null)
    /// </summary>
    /// <returns>Last child of this node</returns>
    public MNodeImpl LastChild() {
      int n = ChildCount;
      // Returns null when there are no children.
      return n > 0? theChildren[n - 1] : null;
    }

    /// <summary>
    /// Gets the child before the given node, or returns null if that node
    /// was not a child of this node or was the first child of this node.
    /// </summary>
    /// <param name="child">Child node whose position we are retrieving</param>
    /// <returns>Node preceding given node, or null if there is none</returns>
    public MNodeImpl ChildBefore(MNodeImpl child) {
      int i = theChildren.IndexOf(child);
      // IndexOf gives -1 when the node is absent and 0 for the first child; both yield null.
      return i < 1? null : theChildren[i - 1];
    }

    /// <summary>
    /// Gets the child after the given node, or returns null if that node
    /// was not a child of this node or was the last child of this node.
    /// </summary>
    /// <param name="child">Child node whose position we are retrieving</param>
    /// <returns>Node following given node, or null if there is none</returns>
    public MNodeImpl ChildAfter(MNodeImpl child) {
      int i = theChildren.IndexOf(child);
      // A node that is absent (-1) or last yields null.
      return i < 0 || i == theChildren.Count - 1? null : theChildren[i + 1];
    }

    /// <summary>
    /// Validates that the name is valid and does not already exist in child list
    /// </summary>
    /// <param name="name">Name of child node</param>
    /// <returns>The new name of the child node</returns>
    private string ValidateChildName(string name) {
      if (name == null) throw new DiffusionAPIException("Null name");
      // Surrounding whitespace is removed, so " a " and "a" collide. A name of only spaces becomes
      // empty and is accepted.
      string n = name.Trim();
      // The duplicate check spans records and fields together, so a field and a record cannot
      // share a name.
      if (theChildren.Any(child => child.Name.Equals(n))) {
        throw new DiffusionAPIException("Duplicate child name: " + n);
      }
      return n;
    }

    #endregion
  }
}
