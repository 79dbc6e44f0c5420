/*
 * Holds one listener registration: a callback, a pattern, a topic set and a context object. Each
 * construction takes the next value of a counter shared by all instances, starting at 0, as its
 * handle.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System;
    using System.Text.RegularExpressions;

    public class TopicListenerImpl
    {
        private static int theHandle;

        public Action<TopicMessageImpl> Function;

        public TopicListenerImpl(Action<TopicMessageImpl> function, Regex pattern, TopicSet topics, object context)
        {
            Function = function;
            Pattern = pattern;
            Topics = topics;
            Handle = theHandle++;
            Context = context;
        }

        public Regex Pattern { get; set; }

        public TopicSet Topics { get; set; }

        public int Handle { get; set; }

        public object Context { get; set; }
    }
}
