#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public abstract class TopicSelector {
        const char NameDelimiterChar = '/';

        /// <summary>
        /// Shared by all callers and keyed by the trimmed specifier, so the same parsed instance is
        /// handed out again for the same string.
        /// </summary>
        static readonly ConcurrentDictionary<string, TopicSelector> selectorCache = new ConcurrentDictionary<string, TopicSelector>();

        private static readonly char[] regexMetachars = { '[', '\\', '^', '$', '.', '|', '?', '*', '+', '(', ')', '{', '}' };
        private static readonly char[] reservedChars = { ',', '!' };

        public int HashCode { get; private set; }
        public bool SelectsAllBelow { get; private set; }
        public bool SelectsAllInclusive { get; private set; }
        public string SelectorString { get; private set; }

        /// <summary>
        ///   The types of the TopicSelectors, PATTERN and PATTERNS are equvivalent.
        /// </summary>
        public enum SelectorType
        {
            ALL,
            NAME,
            PATTERN,
            PATTERNS
        }

        public string Name { get; set; }

        /// <summary>
        ///   Base class constructor.
        /// </summary>
        /// <param name="selectorString"> </param>
        /// <param name="selectsAllBelow"> </param>
        /// <param name="selectsAllInclusive"> </param>
        protected TopicSelector(string selectorString, bool selectsAllBelow, bool selectsAllInclusive)
        {
            SelectorString = selectorString;
            SelectsAllBelow = selectsAllBelow;
            SelectsAllInclusive = selectsAllInclusive;
        }

        /// <summary>
        ///   Whether the selector is for a pattern selector
        /// </summary>
        /// <returns> </returns>
        public abstract bool IsTopicNameSelector();

        /// <summary>
        ///   Finds the topics at or below the supplied topic tree node that match this selector pattern. As input, the method always requires the root node of the entire architecture. The results depend on the type of
        ///   selector. A topic can only be selected once, even if its name matches the pattern specified by the selector more
        ///   than once.
        /// </summary>
        /// <param name="node"> The Topic Tree Node from which to select the Topics </param>
        /// <returns> Topics found that match the selector pattern. Note that a topic found cannot be included in the results more than once, even if it matches the pattern specified by the selector more than once. </returns>
        public abstract HashSet<ITopic> Select(TopicTreeNodeImpl node);

        /// <summary>
        ///   Whether this selector matches the supplied topic name.
        /// </summary>
        /// <param name="topicName"> </param>
        /// <returns> </returns>
        public abstract bool Matches(string topicName);

        /// <summary>
        /// This hides object.GetType(). Through a TopicSelector reference it returns the selector
        /// kind, not the runtime Type.
        /// </summary>
        public abstract SelectorType GetType();

        /// <summary>
        ///   Parses a topic specifier. The topic specifier must be of one of the following types:
        ///   <ul>
        ///     <li> When <code>allPatterns</code> is set to <code>false</code>, only topic names must be supplied. Selectors are not allowed. </li>
        ///     <li>
        ///       When <code>allPatterns</code> is set to <code>true</code>, either a topic name or a selector must be
        ///       supplied.
        ///       There are three kinds of selectors. <ul>
        ///         <li> Name selector (TopicSelectorName). Syntax: <code>root/sub/subsub/..</code>. Rooted paths can also be specified. Syntax: <code>/root/sub/subsub/...</code>. </li>
        ///         <li> Single pattern (TopicSelectorSinglePattern). Syntax: <code><em>regex</em></code>. </li>
        ///         <li> Pattern selection (TopicSelectorPatterns). Syntax: <code><em>regex</em>[/<em>regex</em>[/...]]</code>
        ///           . </li>
        ///       </ul>
        ///     </li>
        ///   </ul>
        ///   The supplied specifier can be globbed. Globbing is made using the slash character as the delimiter. Examples: <ul>
        ///     <li>
        ///       A typical struture of Topic Name hierarchy - AssetClass/SubAssetClass/Instrument
        ///       <ul>
        ///         <li><code>FX/Options/EUR</code> selects only the <code>/MDV*/FX/Options/EUR</code> topic</li>
        ///         <li><code>FX/</code> or <code>FX</code> selects only the <code>/MDV*/FX</code> topic</li>
        ///         <li><code>FX//</code> selects the <code>/MDV*/FX</code> topic and all topics under it</li>
        ///         <li><code>/</code> or <code>//</code> selects all topics</li>
        ///         <li><code>FX/Op.[*]</code> selects the direct child topics under <code>/MDV*/FX</code> topic that matches the pattern <code>Op.[*]</code>,
        ///             for example <code>/MDV*/FX/Options</code>, <code>FX/Op</code>; 
        ///             both <code>/MDV*/FX/Option</code> and <code>/MDV*/FX/Option/EUR_USD</code> are selected</li>
        ///         <li><code>FX/Op.[*]/</code> selects direct child topics and their subsquent sub topics under <code>/MDV*/FX</code> topic that matches the pattern <code>Op.[*]</code></li>
        ///       </ul>
        ///     </li>
        ///     <li>
        ///       A Typical structure of Topic Name hierarchy - Venue/Asset/Strategy/Instrument (This is just an example, naming Hierarchy can be quite flexible)
        ///       <ul>
        ///         <li><code>EUREX/FX/Arbitrage/EUR_USD</code> selects only the <code>EUREX/FX/Arbitrage/EUR_USD</code> topic</li>
        ///         <li><code>EUREX/FX/</code> or <code>FX</code> selects only the <code>EUREX/FX</code> topic</li>
        ///         <li><code>EUREX/FX//</code> selects the <code>EUREX/FX</code> topic and all topics under it </li>
        ///         <li><code>/</code> or <code>//</code> selects topics with all venues, assets, asset classes and sub-asset-classes</li>
        ///         <li><code>/EUREX/.*/Arbitrage/.*</code> selects all instruments under Arbitrage trading strategy on Eurex venue for all the sub-asset-classes.</li>
        ///       </ul>
        ///     </li>
        ///   </ul>
        /// </summary>
        /// <param name="selector"> The Topic selector string </param>
        /// <returns> The Parsed Topic Selector </returns>
        /// <exception cref="InvalidTopicException"> If topic specifier is <code>null</code>, empty, or invalid. </exception>
        public static TopicSelector Parse(string selector)
        {
            if (selector == null)
            {
                throw new InvalidTopicException("Null topic specifier");
            }

            string trimmedSelector = selector.Trim();
            int len = trimmedSelector.Length;
            if (len == 0)
            {
                throw new InvalidTopicException("Empty topic specifier");
            }
            // TryGetValue and TryAdd are separate steps. Two threads parsing the same new string
            // may each build a selector; only the first one is cached, and TryAdd's result is
            // ignored.
            TopicSelector foundSelector;
            // Parsed selectors are cached by their trimmed specifier
            if (selectorCache.TryGetValue(trimmedSelector, out foundSelector))
            {
                return foundSelector;
            }
            foundSelector = ConstructNewSelector(trimmedSelector, len);
            selectorCache.TryAdd(trimmedSelector, foundSelector);
            return foundSelector;
        }

        public static bool IsTopicName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string trimmedName = name.Trim();
            int len = trimmedName.Length;
            if (len == 0)
            {
                return false;
            }
            // A trailing slash marks a selector, so the string is not treated as a plain name.
            if (trimmedName[len - 1] == NameDelimiterChar)
            {
                return false; // Cannot have trailing slash
            }
            // Splits the untrimmed name. A leading slash gives an empty first node, which
            // IsValidTopicNodeName rejects.
            var nodes = name.Split(NameDelimiterChar);
            if (nodes.Length == 0)
            {
                return false;
            }
            return nodes.All(IsValidTopicNodeName);
        }

        /// <summary>
        ///   Whether the string specifies a valid topic selector. A topic selector may not have leading slashes, or any illegal characters. It must not contain spaces etc.
        /// </summary>
        public static bool IsValidSelector(string selector)
        {
            if (selector == null)
            {
                return false;
            }
            string trimmedSelector = selector.Trim();
            if (trimmedSelector.Length == 0)
            {
                return false;
            }
            char[] chars = trimmedSelector.ToCharArray();
            // A leading slash is not accepted for a pattern selector.
            if (chars[0]=='/')
            {
                return false; // Cannot have leading slash
            }
            return chars.All(IsValidSelectorChar);
        }

        /// <summary>
        /// The reserved characters fail this check; any other valid code point, including '/' and
        /// the regular expression metacharacters, passes.
        /// </summary>
        private static bool IsValidSelectorChar(char c)
        {
            if (IsReservedCharacter(c))
                return false;
            return Utils.IsValidCodePoint(c);
        }

        private static bool IsReservedCharacter(char c)
        {
            return reservedChars.Any(reservedChar => reservedChar == c);
        }

        /// <summary>
        ///   Whether the supplied string is a valid topic node name. The specified topic name must not be null or empty. Each topic name consists of one or more topic name nodes. Each topic name node is separated by
        ///   the delimiter character, '/' (slash). A topic name node may not be null or empty, although you may omit nodes at
        ///   either end of the path (since a topic can have multiple root nodes). Topic names may not contain the regular
        ///   expression metacharacters.
        /// </summary>
        /// <param name="topicName"> the topic name to check </param>
        /// <returns> <code>true</code> if the supplied topic name is valid <code> false </code> if the supplied topic name is not valid </returns>
        public static bool IsValidTopicNodeName(string topicName)
        {
            if (string.IsNullOrEmpty(topicName))
                return false;
            var trimmedTopicName = topicName.Trim();
            if (trimmedTopicName.Length == 0)
                return false;
            // A node must hold no regex metacharacter, comma or slash, and no code point that
            // Utils rejects.
            foreach (char c in trimmedTopicName)
            {
                if (IsRegexMetachar(c))
                    return false;
                if (c == ',')
                    return false;
                if (c == NameDelimiterChar) // name separator
                    return false;
                if (!Utils.IsValidCodePoint(c))
                    return false;
            }
            return true;
        }

        public bool IsSimpleTopicNameSelector()
        {
            return IsTopicNameSelector() && !SelectsChildren();
        }

        public bool SelectsChildren()
        {
            return SelectsAllBelow || SelectsAllInclusive;
        }

        private static TopicSelector ConstructNewSelector(string topicSelector, int len)
        {
            bool selectsAllBelow = false;
            bool selectsAllInclusive = false;
            // Trailing slashes set the scope and are then stripped. "A/B/" becomes "A/B" with
            // all-below; "A/B//" adds inclusive as well. "/" alone selects all (exclusive) and
            // "//" selects all (inclusive).
            if (topicSelector[len - 1] == '/')
            {
                int trailingSlashCount = 1;
                selectsAllBelow = true;
                if (len == 1)
                {
                    return new TopicSelectorAll(false);
                }
                if (topicSelector[len - 2] == '/')
                {
                    if (len == 2)
                    {
                        return new TopicSelectorAll(true);
                    }
                    selectsAllInclusive = true;
                    trailingSlashCount = 2;
                }
                topicSelector = topicSelector.Substring(0, len - trailingSlashCount);
            }

            // The plain-name check runs first, so a valid topic name never becomes a pattern
            // selector.
            if (IsTopicName(topicSelector))
            {
                return new TopicSelectorName(topicSelector, selectsAllBelow, selectsAllInclusive);
            }
            if (IsValidSelector(topicSelector))
            {
                TopicSelector selector;
                // A '/' remaining after stripping means one pattern per level; otherwise the whole
                // string is a single pattern.
                if (topicSelector.IndexOf('/') != -1)
                {
                    selector = new TopicSelectorPatterns(topicSelector, selectsAllBelow, selectsAllInclusive);
                }
                else
                {
                    selector = new TopicSelectorSinglePattern(topicSelector, selectsAllBelow, selectsAllInclusive);
                }
                return selector;
            }
            throw new TopicInvalidException(string.Format("'{0}' is not a valid topic name or selector.", topicSelector));
        }

        static bool IsRegexMetachar(char aChar)
        {
            return regexMetachars.Any(regexChar => regexChar == aChar);
        }

        public override string ToString()
        {
            return SelectorString;
        }
    }
}
