/*
 * Bounds on how many times a metadata node may occur, where a maximum of -1 means no upper limit.
 * The predicates classify a pair of bounds, and Equals compares only the two bounds.
 */
using System;
using System.Text;
using EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Data.metadata
{
	[Serializable]
	public class Multiplicity
	{
		const int SerialVersionUID = 1;

		public int Minimum { get; set; }

		public int Maximum { get; set; }

		public bool HasMaximum
		{
			get
			{
				return Maximum != -1;
			}
		}

		public bool IsRepeating
		{
			get
			{
				// True for 0..* and 2..5, false for 0..1 and 1..1.
				return Maximum == -1 || Maximum > 1;
			}
		}

		public bool IsSingle
		{
			get
			{
				// Matches both 0..1 and 1..1.
				return Maximum == 1;
			}
		}

		public bool IsSingleRequired
		{
			get
			{
				// Compares bounds with the shared static, so any 1..1 multiplicity matches.
				return Equals(singleRequired);
			}
		}

		public bool IsSingleOptional
		{
			get
			{
				return Equals(singleOptional);
			}
		}

		public bool IsFixed
		{
			get
			{
				// A fixed multiplicity may be 0..0, which the parameterless constructor produces.
				return Maximum == Minimum;
			}
		}

		public bool IsVariable
		{
			get
			{
				return Maximum != Minimum;
			}
		}

		public static Multiplicity singleRequired = new Multiplicity(1);
		public static Multiplicity singleOptional = new Multiplicity(0, 1);

		/// <summary>
		/// Fills the shared singleRequired and singleOptional instances again; this object's own
		/// bounds stay 0..0.
		/// </summary>
		public Multiplicity()
		{
			singleRequired = new Multiplicity(1);
			singleOptional = new Multiplicity(0, 1);
		}

		public Multiplicity(int number)
		{
			// Sets both bounds to number, so new Multiplicity(3) means exactly three.
			if (number < 1)
			{ 
				throw new DiffusionAPIException("Fixed multiplicity must be greater than 0."); 
			}
			Minimum = Maximum = number;
		}

		public Multiplicity(int minimum, int maximum)
		{
			if (minimum < 0)
			{ 
				throw new DiffusionAPIException("Multiplicity 'minimum' value " + minimum + " is negative"); 
			}
			// Any maximum other than -1 must be at least minimum. For example, (0, -2) throws
			// because 0 exceeds -2.
			if (maximum != -1 && minimum > maximum)
			{ 
				throw new DiffusionAPIException("Multiplicity 'minimum' value " + minimum + " is greater than 'maximum' value " + maximum); 
			}
			Minimum = minimum;
			Maximum = maximum;
		}

		public override bool Equals(object obj)
		{
			if (obj != null && obj is Multiplicity)
			{
				Multiplicity that = obj as Multiplicity;
				return that.Maximum == Maximum && that.Minimum == Minimum;
			}

			return false;
		}

		public override int GetHashCode()
		{
			// All instances share one hash code, which stays consistent with Equals because equal
			// bounds always hash alike.
			return SerialVersionUID;
		}

		public override String ToString()
		{
			// Prints "1" for 1..1, "0..*" for a minimum of 0 and a maximum of -1, and "2..5" for 2
			// to 5.
			StringBuilder builder = new StringBuilder(Convert.ToString(Minimum));
			if (Maximum != Minimum)
			{
				builder.Append("..");
				if (Maximum == -1)
				{ 
					builder.Append("*"); 
				}
				else
				{ 
					builder.Append(Convert.ToString(Maximum)); 
				}
			}
			return builder.ToString();
		}
	}
}
