using System;
using System.Linq;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata.record {
  /// <summary>
  /// Messages that can be supplied to topics of record data type.
  /// </summary>
  public class MRecordMessage : MMessageImpl {
    /// <summary>
    /// Constructs an IMMessage for supplying to a topic of record data type.
    /// 
    /// The newly constructed message is empty - to create the record layout
    /// use one of the IMRecord methods (Add...()) - typically a static field
    /// defining a metadata template will be declared and populated using the
    /// IMRecord methods, and then the template will be called to create
    /// instances of a message conforming to that metadata structure.
    /// </summary>
    /// <param name="name">the name of the new message - topic handlers
    /// are expected to reply to messages invoked by name, with the names
    /// corresponding to the object used to construct the message.</param>
    public MRecordMessage(string name)
      : base(name, TopicDataType.Record) {
    }

    protected override void CheckAddField(string name, MDataType dataType, Multiplicity multiplicity) {
      // A record message holds only records, so every AddField stops here, before CreateField.
      throw new DiffusionAPIException("Top-level fields may not be defined for record metadata.");
    }

    protected override MFieldImpl CreateField(string name, MDataType dataType, Multiplicity multiplicity) {
      // CreateField runs only after CheckAddField, which always throws here, so this null is never
      // added.
      return null;
    }

    protected override void CheckAddRecord(string name, Multiplicity multiplicity) {
      // Only the previous record is inspected. A record that is variable, or that ends in a
      // variable field, must stay last in the message.
      MRecordImpl last = LastChild() as MRecordImpl;
      if (last != null) {
        if (last.Multiplicity.IsVariable) {
          throw new DiffusionAPIException(
            string.Format("Cannot add a new record to message '{0}' as the previous record has variable multiplicity",
                          this));
        }
        MNodeImpl lastField = last.LastChild();
        if (lastField != null && lastField.Multiplicity.IsVariable) {
          throw new DiffusionAPIException(
            string.Format(
              "Cannot add a new record to message '{0}' as the last field in the previous record has variable multiplicity.",
              this));
        }
      }
    }

    protected override MRecordImpl CreateRecord(string name, Multiplicity multiplicity) {
      return new MRecordRecord(name, this, multiplicity);
    }

    protected override Multiplicity DefaultChildMultiplicity {
      // Records added without a multiplicity get singleRequired.
      get { return Multiplicity.singleRequired; }
    }

    public void CheckForEmpties() {
      // Rejects a message with no records, and any record that has no fields.
      if (ChildCount == 0) {
        throw new DiffusionAPIException(this + " is an empty metadata definition.");
      }
      // The cast holds because this message can only gain records; fields are refused above.
      if (ChildNodes.Any(childNode => ((IMRecord) childNode).ChildCount == 0)) {
        throw new DiffusionAPIException(string.Format("Child node within '{0}' is an empty record definition.", this));
      }
    }
  }
}
