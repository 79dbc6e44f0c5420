/*
 * Identifies one occurrence of a named record by its name and a non-negative index, with value
 * equality on both.
 */
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.@record
{
	public sealed class RecordDataKey
	{
		public string RecordName { get; private set; }
		public int Index { get; private set; }
		private string DisplayName { get; set; }

		public RecordDataKey(string name, int index)
		{
			if (name == null)
			{
				throw new DiffusionAPIException("Null record name.");
			}
			RecordName = name;
			if (index < 0)
			{
				throw new DiffusionAPIException("Invalid record index.");
			}
			Index = index;
			// Built once, for example "Price(2)", and used by both ToString and GetHashCode. Equal
			// keys yield equal text, so hashing agrees with Equals.
			DisplayName = name + "(" + index + ")";
		}

		public override bool Equals(object obj)
		{
			if (obj != null && obj is RecordDataKey)
			{
				RecordDataKey that = obj as RecordDataKey;
				return that.RecordName.Equals(RecordName) && that.Index == Index;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return DisplayName.GetHashCode();
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
