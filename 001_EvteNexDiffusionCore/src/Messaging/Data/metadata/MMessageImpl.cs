using System;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata {
  /// <summary>
  /// An implementation of the  <see cref="IMMessage"/> interface.
  ///  </summary>
  public class MMessageImpl : MRecordImpl, IMMessage {
    /// <summary>
    /// Construct an MMessageImpl.
    /// </summary>
    /// <param name="name">name of this message</param>
    /// <param name="topicDataType">the data type of the topic to which
    /// this message will be supplied</param>
    public MMessageImpl(string name, TopicDataType topicDataType) : base(name, null, null) {
      // The null parent and null multiplicity make this the root. Message lookups stop here, and
      // its own Multiplicity is null.
      TopicDataType = topicDataType;
    }

    #region IMMessage Members

    /// <summary>
    /// Returns the type of topic to which this message can be supplied.
    /// </summary>
    /// <remarks>
    /// Note that if multiple topic types are to be supplied the developer is at
    /// liberty to do this manually by intercepting the supply call and ensuring
    /// the correct message type is supplied for the topic type.
    /// </remarks>
    public TopicDataType TopicDataType {
      get;
      set;
    }

    #endregion

    public override bool IsMessage {
      get { return true; }
      set { base.IsMessage = value; }
    }

    protected override Multiplicity DefaultChildMultiplicity {
      // The base message accepts no children. Every Add call reaches one of these members after
      // name validation and throws NotSupportedException unless a subclass overrides it.
      get { throw new NotSupportedException(); }
    }

    protected override void CheckAddRecord(string name, Multiplicity multiplicity) {
      throw new NotSupportedException();
    }

    protected override MRecordImpl CreateRecord(string name, Multiplicity multiplicity) {
      throw new NotSupportedException();
    }

    protected override void CheckAddField(string name, MDataType dataType, Multiplicity multiplicity) {
      throw new NotSupportedException();
    }

    protected override MFieldImpl CreateField(string name, MDataType dataType, Multiplicity multiplicity) {
      throw new NotSupportedException();
    }
  }
}
