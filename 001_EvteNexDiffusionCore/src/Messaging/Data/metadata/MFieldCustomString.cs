/*
 * Custom string field metadata that hands the initial default, parsing and equality to an
 * ICustomFieldHandler.
 */
using System;

using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	public class MFieldCustomString : MFieldImpl
	{
		public MFieldCustomString(String name, MRecordImpl parent, Multiplicity multiplicity, ICustomFieldHandler handler) : base(name, MDataType.CustomString, parent, multiplicity)
		{
			CustomFieldHandler = handler;
			// Needs the handler set on the line above, because the getter reads through
			// CustomFieldHandler.
			SetInitialDefaultValue(InitialDefaultValue);
		}

		/// <summary>
		/// Sets no handler and no initial default. Every override in this class reads
		/// CustomFieldHandler, so it must be assigned before any of them is called.
		/// </summary>
		public MFieldCustomString(String name, MRecordImpl parent, Multiplicity multiplicity, String handler) : base(name, MDataType.CustomString, parent, multiplicity)
		{
		}

		public override object InitialDefaultValue
		{
			get
			{
				return CustomFieldHandler.InitialDefaultValue;
			}
			set
			{
				CustomFieldHandler.InitialDefaultValue = value;
			}
		}

		public override object Parse(object obj)
		{
			return CustomFieldHandler.Parse(obj);
		}

		public override bool AreEqual(object source, object target)
		{
			return CustomFieldHandler.AreEqual(source, target);
		}
	}
}
