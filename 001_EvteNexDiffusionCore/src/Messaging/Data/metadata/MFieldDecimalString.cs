/*
 * Decimal field metadata that parses values through double and rounds them half away from zero to
 * Scale places.
 */
using System;

using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	public class MFieldDecimalString : MFieldImpl
	{
		public MFieldDecimalString(String name, MRecordImpl parent, Multiplicity multiplicity) : base(name, MDataType.DecimalString, parent, multiplicity)
		{
			// Scale is still 0 while the constructor runs, so the default stored here is 0m.
			SetInitialDefaultValue(InitialDefaultValue);
		}

		public override object InitialDefaultValue
		{
			get
			{
				try
				{
					return Math.Round(0m, Scale, MidpointRounding.AwayFromZero);
				}
				catch (Exception ex)
				{
					// Math.Round rejects a scale outside 0 to 28, and that case falls back to an
					// unscaled zero.
					return 0m;
				}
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

				// When AllowsEmpty is set, an empty string comes back as String.Empty instead of a
				// decimal.
				if (AllowsEmpty && stringValue.Equals(String.Empty))
				{
					return String.Empty;
				}
				decimal value = new decimal(Convert.ToDouble(stringValue));
				// With Scale 2, "2.345" becomes 2.35. Any parse failure is rethrown as
				// DiffusionAPIException.
				value = Math.Round(value, Scale, MidpointRounding.AwayFromZero);

				return value;
			}
			catch (Exception exception)
			{
				throw new DiffusionAPIException("Unable to parse " + obj + " as decimal value.  Exception: " + exception);
			}
		}

		public override bool AreEqual(object source, object target)
		{
			throw new NotSupportedException();
		}

		public override String ToString()
		{
			return "Decimal string: " + Name + ", scale = " + Scale;
		}
	}
}
