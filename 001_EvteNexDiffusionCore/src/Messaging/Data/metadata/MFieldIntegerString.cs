/*
 * Integer field metadata whose default and parsed values are decimals holding whole numbers.
 */
using System;

using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	public class MFieldIntegerString : MFieldImpl
	{
		public MFieldIntegerString(String name, MRecordImpl parent, Multiplicity multiplicity) : base(name, MDataType.IntegerString, parent, multiplicity)
		{
			SetInitialDefaultValue(InitialDefaultValue);
		}

		public override object InitialDefaultValue
		{
			get
			{ 
				return 0m; 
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

			try
			{
				String stringValue = obj.ToString();
				if (AllowsEmpty && stringValue.Equals(String.Empty))
				{  
					return String.Empty; 
				}

				// Convert.ToInt32 rejects text such as "1.5", which comes out as
				// DiffusionAPIException; "42" gives 42m.
				return new decimal(Convert.ToInt32(stringValue));
			}
			catch (Exception exception)
			{
				throw new DiffusionAPIException("Unable to parse " + obj + " as integer value.  Exception: " + exception);
			}
		}

		public override bool AreEqual(object source, object target)
		{
			// Uses source's Equals, so source must be non-null; 42m equals 42m but not the string
			// "42".
			return source.Equals(target);
		}
	}
}
