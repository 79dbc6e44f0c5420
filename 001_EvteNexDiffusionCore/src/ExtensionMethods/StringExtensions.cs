using EvteNex.DiffusionCore.Messaging;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// Pads to at least two uppercase hex digits: 10 gives "0A", 255 gives "FF", 4096 gives
        /// "1000".
        /// </summary>
        public static string IntToHexString(this int i) { return i.ToString("X2"); }

        public static bool Contains(this string source, string text, System.StringComparison comp)
        {
            // A null source throws. Empty text returns true.
            return source.IndexOf(text, comp) >= 0;
        }

        public static bool ContainsEmptyFieldDelimiter(this string source)
        {
            return source.Contains(MessageUtils.emptyFieldDelimiterString);
        }

        /// <summary>
        /// Pads on the left with repeats of padding up to totalWidth characters: "ab".PadLeft("-", 4)
        /// gives "--ab", "ab".PadLeft("xy", 5) gives "xyxab". A longer source, or empty padding, is
        /// returned unchanged.
        /// </summary>
        public static string PadLeft(this string source, string padding, int totalWidth)
        {
            var missing = totalWidth - source.Length;
            if (missing <= 0 || string.IsNullOrEmpty(padding)) return source;

            var pad = padding;
            while (pad.Length < missing) pad += padding;
            return pad.Substring(0, missing) + source;
        }
    }
}
