/*
 * Delegate for a bool-returning test over two items of one type.
 */
using Wintellect.PowerCollections;

namespace Wintellect.PowerCollections
{
	public delegate bool BinaryPredicate<T>(T item1, T item2);
} // namespace Wintellect.PowerCollections
