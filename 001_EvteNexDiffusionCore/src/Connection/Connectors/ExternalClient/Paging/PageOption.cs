using System;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging
{
    /// <summary>
    /// Valid paging options.
    /// </summary>
    public class PageOption
    {
        /// <summary>
        /// Refresh the current page.
        /// </summary>
        public const string Refresh = "R";


        /// <summary>
        /// Go to the next page.
        /// </summary>
        public const string Next = "N";


        /// <summary>
        /// Go to the previous page.
        /// </summary>
        public const string Prior = "P";


        /// <summary>
        /// Go to the first page.
        /// </summary>
        public const string First = "F";


        /// <summary>
        /// Go to the last page.
        /// </summary>
        public const string Last = "L";

        #region Public Properties

        /// <summary>
        /// Get the paging code.
        /// </summary>
        public string Code { get; set; }
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public PageOption(string code)
        {
            Code = code;
        }


        /// <summary>
        /// Parse a paging option.
        /// </summary>
        /// <param name="option">Option</param>
        /// <returns>Paging option or null.</returns>
        public static string Parse(string option)
        {
            // Matching ignores case, so "n" parses to Next; the result is always the canonical
            // upper-case constant.
            if (Refresh.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return PageOption.Refresh;
            }
            if (Next.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return PageOption.Next;
            }
            if (Prior.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return PageOption.Prior;
            }
            if (First.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return PageOption.First;
            }
            if (Last.Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                return PageOption.Last;
            }

            // Null means the option is not recognised, including when the input is null.
            return null;
        }
    }
}
