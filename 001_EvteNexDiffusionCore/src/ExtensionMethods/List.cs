using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class List
    {
        /// <summary>
        /// Keeps only items also in collection, changing list in place and returning it. Every
        /// duplicate is removed, e.g. [1,2,2,3] retaining [2] gives [2,2].
        /// </summary>
        public static List<T> RetainAll<T>(this List<T> list, List<T> collection)
        {
            List<T> collectionClone = new List<T>(collection);
            List<T> toRemove = list.Where(item => !collectionClone.Contains(item)).ToList();
            foreach (T item in toRemove)
            {
                list.Remove(item);
            }
            return list;
        }

        /// <summary>
        /// Lazy Fisher-Yates: each step yields a random item not yet taken, so stopping early costs
        /// only the steps taken. The list must not change size while enumerating.
        /// </summary>
        public static IEnumerable<T> AsRandom<T>(this IList<T> list)
        {
            // now have an array of indices that are permuted
            int[] indices = Enumerable.Range(0, list.Count).ToArray();

            // do the knuth shuffle
            Random rnd = new Random();
            for (int i = 0; i < list.Count; i++)
            {
                // equality is allowed in the next line
                int position = rnd.Next(i, list.Count);
                yield return list[indices[position]];
                // Moves the index at i into the used slot so it stays selectable. The used index
                // is dropped because later draws start after i.
                indices[position] = indices[i];
            }
        }

        /// <summary>
        /// Join a list into a string with a format applied to each member
        /// </summary>
        /// <typeparam name="T">Type of member in the list</typeparam>
        /// <param name="list">The list to join together</param>
        /// <param name="separator">Characters to separate each member of the list (such as a comma or newline)</param>
        /// <param name="formatString">A format string e.g. "prefix{0}suffix"</param>
        /// <returns>A string containing each item in the list separated by the separator, with each member being
        /// substituted into the format string</returns>
        public static string JoinFormat<T>(this IEnumerable<T> list, string separator, string formatString)
        {
            // A blank format gives each item's plain text. A null item formats as empty.
            formatString = (string.IsNullOrWhiteSpace(formatString) ? "{0}" : formatString);
            return string.Join(separator, list.Select(item => string.Format(formatString, item)));
        }
    }
}
