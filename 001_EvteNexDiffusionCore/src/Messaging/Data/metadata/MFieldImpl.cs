/*
 * Base for field metadata. Subclasses supply the initial default, parsing and equality. This class
 * stores the data type, default value, scale, empty-allowed flag and custom handler, and always
 * reports itself as a field.
 */
using System;

using EvteNex.DiffusionCore.Logging;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	public abstract class MFieldImpl : MNodeImpl, IMField
	{
		public abstract object InitialDefaultValue { get; set; }

		private object theDefaultValue;

		protected MFieldImpl(String name, MDataType dataType, MRecordImpl parent, Multiplicity multiplicity) : base(name, parent, multiplicity)
		{
			DataType = dataType;
			CustomFieldHandler = null;
		}

		/// <summary>
		/// Sets DefaultValue without parsing the value.
		/// </summary>
		protected void SetInitialDefaultValue(object value)
		{
			DefaultValue = value;
		}

		public override bool IsField
		{
			get
			{
				return true;
			}
			// The setters pass the value through to the base, but the getters return fixed values
			// regardless.
			set
			{
				base.IsField = value;
			}
		}

		public override bool IsRecord
		{
			get
			{
				return false;
			}
			set
			{
				base.IsRecord = value;
			}
		}

		public override bool IsMessage
		{
			get
			{
				return false;
			}
			set
			{
				base.IsMessage = value;
			}
		}

		public MDataType DataType { get; private set; }

		public void SetDefaultValue(object value)
		{
			// Null restores InitialDefaultValue, and any other value goes through Parse. An
			// integer field given "7" stores 7m, and a bad value throws from Parse.
			DefaultValue = (value == null) ? InitialDefaultValue : Parse(value);
		}

		public object DefaultValue { get; private set; }

		public int Scale { get; set; }

		public bool AllowsEmpty { get; set; }

		public ICustomFieldHandler CustomFieldHandler { get; set; }

		public abstract object Parse(object obj);

		public abstract bool AreEqual(object source, object target);
	}
}
