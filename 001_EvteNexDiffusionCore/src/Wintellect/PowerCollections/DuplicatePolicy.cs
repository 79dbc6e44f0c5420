/*
 * Internal enum of five policies, valued zero to four in declared order.
 */
namespace Wintellect.PowerCollections
{
	internal enum DuplicatePolicy
	{
		InsertFirst,
		InsertLast,
		ReplaceFirst,
		ReplaceLast,
		DoNothing
	};
}
