/*
 * Models a record inside a record-type message, which may hold fields but no nested records. The
 * base AddField calls CheckAddField and then CreateField, so the layout checks run before any
 * field is built or appended. A variable-multiplicity field must end the whole message: nothing
 * may follow it in its record, no sibling record may follow, and its record may not repeat.
 */
using System;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata.record {
  /// <summary>
  /// An implementation of the  <see cref="IMRecord"/> interface representing records
  /// of messages that belong to a topic of record data type.
  /// </summary>
  public class MRecordRecord : MRecordImpl {
    public MRecordRecord(string name, MRecordImpl parent, Multiplicity multiplicity) : base(name, parent, multiplicity) {
    }

    protected override Multiplicity DefaultChildMultiplicity {
      get { return Multiplicity.singleRequired; }
    }

    protected override void CheckAddRecord(string name, Multiplicity multiplicity) {
      throw new DiffusionAPIException("Nested records are not supported.");
    }

    protected override MRecordImpl CreateRecord(string name, Multiplicity multiplicity) {
      // Never reached through AddRecord, because CheckAddRecord throws first.
      return null;
    }

    protected override void CheckAddField(string name, MDataType dataType, Multiplicity multiplicity) {
      MNodeImpl last = LastChild();
      if (last != null && last.Multiplicity.IsVariable) {
        throw new DiffusionAPIException(string.Format("Cannot add field '{0}' after field '{1}' which has variable multiplicity.", name, last));
      }
      if (multiplicity.IsVariable) {
        // ChildAfter is null only when this record is its parent's last child.
        MNodeImpl next = ((MRecordImpl)Parent).ChildAfter(this);
        if (next != null) {
          throw new DiffusionAPIException(string.Format("Cannot add variable multiplicity field '{0}' to {1} as there is a record following.", name, this));
        }

        if (Multiplicity.IsRepeating) {
          throw new DiffusionAPIException("Cannot add a variable field to a repeating record.");
        }
      }
    }

    protected override MFieldImpl CreateField(string name, MDataType dataType, Multiplicity multiplicity) {
      if (dataType == MDataType.String) {
        return new MFieldString(name, this, multiplicity);
      }
      if (dataType == MDataType.DecimalString) {
        return new MFieldDecimalString(name, this, multiplicity);
      }
      if (dataType == MDataType.IntegerString) {
        return new MFieldIntegerString(name, this, multiplicity);
      }
      // AddField maps None to String before this call; custom fields bypass this method through
      // AddCustomField.
      throw new DiffusionAPIException("Unsupported data type: " + dataType);
    }
  }
}
