using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Messaging.Data.metadata;

namespace EvteNex.DiffusionCore.Messaging.Data.@record
{
	/// <summary>
	/// Represents Record data.  This is used as a placeholder in a topic record
	/// (the user accesses Record objects directly).
	/// </summary>
	public sealed class RecordData
	{
		private MRecordImpl theMetaData;
		private List<Object> theValues;
		private bool thisIsVariable;

		/// <summary>
		/// Populates data with default values.
		/// </summary>
		public RecordData(MRecordImpl metadata)
		{
			theMetaData = metadata;
			theValues = new List<Object>();

			List<IMNode> children = metadata.ChildNodes;
			int numNodes = children.Count;
			thisIsVariable = IsVariableLength(metadata);
			if (thisIsVariable)
			{
				// If we have a variable-length node, then we add the default values to the list, but don't include the
				// entry for the variable length, which will be done last.
				numNodes--;
			}

			for (int i = 0; i < numNodes; i++)
			{
				MFieldImpl field = (MFieldImpl)children[i];
				Object defaultValue = field.DefaultValue;
				// A field with multiplicity 0..3 fills three slots, each holding its default
				// value.
				for (int j = 0; j < field.Multiplicity.Maximum; j++)
				{
					theValues.Add(defaultValue);
				}
			}

			if (thisIsVariable)
			{
				// The variable length always has a List, even if the minimum multiplicity is 0.
				List<Object> variableLength = new List<Object>();
				MFieldImpl field = (MFieldImpl)children[numNodes];
				Object defaultValue = field.DefaultValue;
				// The nested list starts with Minimum copies of the default; for 2..* that is two
				// entries.
				for (int i = 0; i < field.Multiplicity.Minimum; i++)
				{
					variableLength.Add(defaultValue);
				}
				theValues.Add(variableLength);
			}
		}

		private static bool IsVariableLength(IMRecord record)
		{
			if (record != null)
			{
				// Assumes the IMRecord given is an MRecordImpl; any other implementation throws on
				// the cast.
				MNodeImpl lastChild = ((MRecordImpl)record).LastChild();
				if (lastChild != null)
				{
					return lastChild.Multiplicity.IsVariable;
				}
			}

			return false;
		}
	}
}
