/*
 * Plain string field metadata with an empty default; values are parsed by ToString.
 */
using System;

using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	public class MFieldString : MFieldImpl
	{
		public MFieldString(String name, MRecordImpl parent, Multiplicity multiplicity) : base(name, MDataType.String, parent, multiplicity)
		{
			SetInitialDefaultValue(InitialDefaultValue);
			// Parse returns the text as it is whatever AllowsEmpty holds, so empty strings always
			// pass.
			AllowsEmpty = true;
		}

		public override object InitialDefaultValue
		{
			get
			{
				return String.Empty;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override object Parse(object obj)
		{
			if (obj == null)
			{
				return DefaultValue;
			}

			return obj.ToString();
		}


		public override bool AreEqual(object source, object target)
		{
			// Compares text, so the number 5 and the string "5" are equal; both arguments must be
			// non-null.
			return source.ToString().Equals(target.ToString());
		}

		public override String ToString()
		{
			return "string: " + Name;
		}
	}
}
