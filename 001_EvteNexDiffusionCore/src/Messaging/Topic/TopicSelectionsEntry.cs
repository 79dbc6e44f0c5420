#region

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    ///   Class encapsulating an entry in <code>TopicSelections</code>. The class contains a <code>TopicSelector</code>, and
    ///   also specifies whether the selector is a subscribe or an unsubscribe.
    /// </summary>
    public class TopicSelectionsEntry {
        /// <summary>
        /// Tells whether a matching entry turns a topic on or off in TopicSelections.
        /// </summary>
        public enum SelectionType
        {
            Subscribe,
            Unsubscribe
        }

        SelectionType Type { get; set; }
        TopicSelector Selector { get; set; }

        /// <summary>
        ///   Creates a new TopicSelectionsEntry for a given selector and type.
        /// </summary>
        /// <param name="type"> the type of the entry, either <code>SelectionsType.SUBSCRIBE</code> or <code>SelectionsType.UNSUBSCRIBE</code> </param>
        /// <param name="selector"> the <code>TopicSelector</code> of the entry </param>
        public TopicSelectionsEntry(SelectionType type, TopicSelector selector)
        {
            Type = type;
            Selector = selector;
        }

        /// <value> true if the type of this entry is subscribe </value>
        public bool IsSubscribe()
        {
            return Type == SelectionType.Subscribe;
        }

        /// <value> true if the type of this entry is unsubscribe </value>
        public bool IsUnsubscribe()
        {
            return Type == SelectionType.Unsubscribe;
        }

        /// <summary>
        ///   Determines whether this entry selects the supplied topic name.
        /// </summary>
        /// <param name="topicName"> topic name to be matched </param>
        /// <returns> True if the topic is selected by the selector. </returns>
        public bool Selects(string topicName)
        {
            // Delegates to the selector. A single-pattern selector throws NotSupportedException
            // here.
            return Selector.Matches(topicName);
        }
    }
}
