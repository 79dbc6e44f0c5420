/*
 * Exercises topic listener dispatch, selector parsing and matching, topic sets, the topic tree as
 * built and pruned through TopicManager, topic loader lookup, and the update cycle of topic data.
 * Small doubles keep the core classes isolated: Topic and Manager let the tree create nodes
 * without providers or clients, TextData holds one string and records how many updates overlap,
 * Listener counts change notices, Claim logs its name and returns a fixed answer, and Loader
 * always succeeds. Selector tests reuse the same string forms throughout: a plain name, a trailing
 * "/" for what is below, and a trailing "//" for the topic plus what is below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class TopicTests
    {
        /// <summary>
        /// Minimal topic: no provider, never any subscribers, and an empty client list on each
        /// read.
        /// </summary>
        private class Topic : TopicImpl
        {
            public Topic(string name, TopicTreeNodeImpl parent, TopicDetails details) : base(name, parent, details) { }
            public override ITopicProvider TopicProvider { get { return null; } }
            public override bool HasSubscribers() { return false; }
            public override List<IClient> Clients { get { return new List<IClient>(); } }
        }

        /// <summary>
        /// Backs the manager with a new empty tree; its CreateTopic hook is what AddTopic calls to
        /// make each node, parents included.
        /// </summary>
        private class Manager : TopicManager
        {
            public Manager() : base(new TopicTreeImpl()) { }

            protected override TopicImpl CreateTopic(string topic, TopicTreeNodeImpl parent, TopicDetails details)
            {
                return new Topic(topic, parent, details);
            }
        }

        /// <summary>Topic data holding one text value.</summary>
        private class TextData : TopicDataImpl
        {
            /// <summary>
            /// Value is the committed text; FailLoad makes PopulateTopicLoad throw before anything
            /// is put into the load message.
            /// </summary>
            public string Value = "";
            public bool FailLoad;
            /// <summary>
            /// UpdateMs is a sleep inside UpdateSupport that widens the window for overlap;
            /// Updating counts the callers inside it right now and MostUpdating keeps the peak.
            /// </summary>
            public int UpdateMs, Updating, MostUpdating;
            /// <summary>
            /// Holds the text of the latest update until EndUpdateSupport commits it or the delta
            /// is built from it.
            /// </summary>
            private string thePending;
            protected override void InitialiseSupport(ITopicMessage message) { Value = message.AsString(); }
            protected override void PrepareTopicData() { }
            protected override void PopulateTopicLoad(ITopicMessage load) { if (FailLoad) throw new FormatException(); load.Put(Value); }
            protected override void StartUpdateSupport() { HasChanges = false; }
            /// <summary>
            /// Reports a change only when the text differs from the committed Value, e.g. Value
            /// "v1" and message "v1" gives false; the Interlocked calls keep the counter exact even
            /// if two threads get here together.
            /// </summary>
            protected override bool UpdateSupport(ITopicMessage message)
            {
                MostUpdating = Math.Max(MostUpdating, Interlocked.Increment(ref Updating));
                Thread.Sleep(UpdateMs);
                thePending = message.AsString();
                Interlocked.Decrement(ref Updating);
                return HasChanges = thePending != Value;
            }
            protected override void AbortUpdateSupport() { HasChanges = false; }
            /// <summary>
            /// Commits the pending text only when it changed, and returns whether it did.
            /// </summary>
            protected override bool EndUpdateSupport() { Value = HasChanges ? thePending : Value; return HasChanges; }
            protected override void PopulateDeltaMessage(ITopicMessage delta) { delta.Put(thePending); }
        }

        private class Listener : ITopicDataListener
        {
            public int Changes;
            public void TopicDataChanged(ITopicData data) { Changes++; }
        }

        /// <summary>Writes its name to the log for each message and claims it or not.</summary>
        private class Claim : ITopicListener
        {
            private readonly string theName;
            private readonly bool theClaim;
            private readonly List<string> theLog;
            public Claim(string name, bool claim, List<string> log) { theName = name; theClaim = claim; theLog = log; }
            /// <summary>
            /// Logs before answering, so the log shows every listener tried, not only the one that
            /// claimed.
            /// </summary>
            public bool HandleTopicMessage(IMessageSource source, ITopicMessage message) { theLog.Add(theName); return theClaim; }
        }

        private class Loader : ITopicLoader
        {
            public bool Load(ITopicProvider provider, ITopicClient client, ITopic topic) { return true; }
        }

        /// <summary>
        /// Sorted, so the assertions do not depend on the order the tree returns topics in.
        /// </summary>
        private static string[] Names(IEnumerable<ITopic> topics)
        {
            return topics.Select(t => t.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void TopicListenersTryAPrioritySelectorFirstAndRemoveOnlyTheGivenPriorityListener()
        {
            var log = new List<string>();
            var listeners = new TopicListeners();
            // A single plain listener on "A", which claims each message.
            listeners.AddTopicListener(new Claim("plain", true, log), false, "A");
            listeners.NotifyListeners(null, new DeltaMessage("A"));
            listeners.AddTopicListener(new Claim("priority", true, log), true, "A//");
            // With a priority listener on "A//" now present it is tried first and claims, so
            // "plain" is not logged a second time and the log ends as plain, priority.
            listeners.NotifyListeners(null, new DeltaMessage("A"));
            Assert.Equal(new[] { "plain", "priority" }, log);

            // Neither "B" listener claims, so both would be logged; after removing gone only kept
            // remains.
            var gone = new Claim("gone", false, log);
            listeners.AddPriorityTopicListener("B", new Claim("kept", false, log));
            listeners.AddPriorityTopicListener("B", gone);
            listeners.RemoveTopicListener(gone);
            log.Clear();
            listeners.NotifyListeners(null, new DeltaMessage("B"));
            Assert.Equal(new[] { "kept" }, log);
        }

        [Fact]
        public void NameSelectorsMatchTheTopicOrWhatIsBelowIt()
        {
            var exact = TopicSelector.Parse("A/B");
            var below = TopicSelector.Parse("A/B/");
            // Surrounding spaces are trimmed; "//" matches the topic itself and everything below
            // it.
            var inclusive = TopicSelector.Parse(" A/B// ");

            Assert.Equal(TopicSelector.SelectorType.NAME, exact.GetType());
            // Parsing the same text twice returns the same instance.
            Assert.Same(exact, TopicSelector.Parse("A/B"));
            Assert.True(exact.Matches("A/B"));
            Assert.False(exact.Matches("A/B/C"));
            Assert.False(below.Matches("A/B"));
            Assert.True(below.Matches("A/B/C/D"));
            // "A/BC" only shares a string prefix with "A/B"; "below" means whole levels under A/B.
            Assert.False(below.Matches("A/BC"));
            Assert.True(inclusive.Matches("A/B") && inclusive.Matches("A/B/C"));
        }

        [Fact]
        public void AllSelectorsMatchAnyTopicName()
        {
            var all = TopicSelector.Parse("/");
            var inclusive = TopicSelector.Parse("//");

            Assert.Equal(TopicSelector.SelectorType.ALL, all.GetType());
            // "/" and "//" both parse as ALL but differ in SelectsAllInclusive.
            Assert.False(all.SelectsAllInclusive);
            Assert.True(inclusive.SelectsAllInclusive);
            Assert.True(all.Matches("X/Y"));
            // A name ending in "/" is not matched even by the all selector.
            Assert.False(all.Matches("X/"));
        }

        [Fact]
        public void PatternSelectorsMatchLevelByLevel()
        {
            // The pattern applies to one level, so "A/B.*" matches "A/Bx" but not "A/Bx/C".
            var level = TopicSelector.Parse("A/B.*");
            var below = TopicSelector.Parse("A/B.*/");
            var inclusive = TopicSelector.Parse("A/B.*//");

            Assert.Equal(TopicSelector.SelectorType.PATTERNS, level.GetType());
            Assert.True(level.Matches("A/Bx"));
            Assert.False(level.Matches("A/Cx"));
            Assert.False(level.Matches("A/Bx/C"));
            Assert.False(below.Matches("A/Bx"));
            Assert.True(below.Matches("A/Bx/C"));
            Assert.True(inclusive.Matches("A/Bx") && inclusive.Matches("A/Bx/C"));
            // With no "/" the selector is a single PATTERN and is tested against the last level
            // only, whatever its parents, so "A/B1" matches and "A/Bx" does not.
            var single = TopicSelector.Parse("B[0-9]");
            Assert.Equal(TopicSelector.SelectorType.PATTERN, single.GetType());
            Assert.True(single.Matches("A/B1"));
            Assert.False(single.Matches("A/Bx"));
        }

        [Fact]
        public void BadSpecifiersAreRejected()
        {
            // Null or blank input gives InvalidTopicException; a leading "/", an unclosed bracket
            // or a "!" gives TopicInvalidException instead.
            Assert.Throws<InvalidTopicException>(() => TopicSelector.Parse(null));
            Assert.Throws<InvalidTopicException>(() => TopicSelector.Parse("  "));
            Assert.Throws<TopicInvalidException>(() => TopicSelector.Parse("/A"));
            Assert.Throws<TopicInvalidException>(() => TopicSelector.Parse("A/[x"));
            Assert.Throws<TopicInvalidException>(() => TopicSelector.Parse("A!x.*"));
        }

        [Fact]
        public void TopicSetKeepsDistinctNamesAndValidatesThem()
        {
            // Comma lists are split, empty parts and repeats dropped, first order kept: "a/b,,c"
            // plus "a/b" becomes "a/b,c".
            var set = new TopicSet("a/b,,c", "a/b");

            Assert.Equal("a/b,c", set.ToString());
            // Validate(false) accepts plain names only; Validate(true) also allows selectors, but
            // each pattern must still parse, so "c/[" fails.
            Assert.True(set.Validate(false));
            Assert.False(new TopicSet("a/b", "c.*").Validate(false));
            Assert.True(new TopicSet("a/b", "c.*", "d/").Validate(true));
            Assert.False(new TopicSet("a/b", "c/[").Validate(true));
        }

        [Fact]
        public void TreeBuildsFindsAndRemovesTopicsByName()
        {
            var manager = new Manager();
            var tree = (TopicTreeImpl)manager.GetTopicTree();
            // Adding "A/B/C" also creates "A" and "A/B", giving four topics once "A/D" is in.
            var leaf = manager.AddTopic("A/B/C", null, null);
            manager.AddTopic("A/D", null, null);

            Assert.Same(leaf, tree.GetTopic("A/B/C"));
            Assert.Same(leaf, tree.GetTopic("A").GetTopic("B/C"));
            // Levels count from 1 at the top, so "A/B/C" is level 3.
            Assert.Equal(3, leaf.Level);
            Assert.Same(tree, leaf.Root);
            Assert.Equal(new[] { "A", "A/B", "A/B/C", "A/D" }, Names(tree.GetAllTopics()));
            Assert.Throws<TopicInvalidException>(() => manager.AddTopic("A/D", null, null));
            Assert.Throws<TopicInvalidException>(() => manager.AddTopic("A/x.y", null, null));
            // One bad entry makes the whole call throw, and "Q" is not left behind from the good
            // one.
            Assert.Throws<TopicInvalidException>(() => manager.AddTopics(new TopicSet("Q/R", "x.*"), null));
            Assert.Null(tree.GetTopic("Q"));
            Assert.Null(tree.GetTopic("nope/C"));

            // Removing a topic removes its whole subtree.
            Assert.True(manager.RemoveTopic("A/B"));

            Assert.Null(tree.GetTopic("A/B"));
            Assert.Null(tree.GetTopic("A/B/C"));
            Assert.Equal(new[] { "A", "A/D" }, Names(tree.GetAllTopics()));
            // Only names actually removed are returned; "Q" never existed.
            Assert.Equal(new[] { "A/D" }, manager.RemoveTopics(new TopicSet("A/D", "Q")).Topics);
            Assert.Null(tree.GetTopic("A/D"));
            var again = manager.AddTopic("A/B/C", null, null);
            Assert.Same(again, tree.GetTopic("A/B/C"));
            // "A" was kept, so re-adding "A/B/C" makes three topics: A, A/B and A/B/C.
            Assert.Equal(3, manager.GetNumberOfTopics());

            manager.RemoveAllTopics();
            Assert.Equal(0, manager.GetNumberOfTopics());
            Assert.Empty(tree.GetAllTopics());
        }

        [Fact]
        public void TreeSelectsTopicsWithEveryKindOfSelector()
        {
            var manager = new Manager();
            var tree = manager.GetTopicTree();
            // The tree now holds six nodes, A, A/B1, A/B1/C, A/B2, X and X/B3, which is why "/"
            // selects 6.
            manager.AddTopics(new TopicSet("A/B1/C", "A/B2", "X/B3"), null);

            Assert.Equal(new[] { "A/B1", "A/B1/C" }, Names(tree.GetTopics("A/B1//")));
            Assert.Equal(new[] { "A/B1/C" }, Names(tree.GetTopics("A/B1/")));
            Assert.Equal(new[] { "A/B1", "A/B2" }, Names(tree.GetTopics("A/B.*")));
            Assert.Equal(new[] { "A/B1/C" }, Names(tree.GetTopics("A/B1.*/")));
            // A pattern with no leading path may match at any depth, here B1 under A.
            Assert.Equal(new[] { "A/B1/C" }, Names(tree.GetTopics("B1.*/")));
            Assert.Equal(new[] { "A/B1", "A/B1/C" }, Names(tree.GetTopics("B1.*//")));
            Assert.Equal(new[] { "A/B1", "A/B1/C", "A/B2", "X/B3" }, Names(tree.GetTopics(".*B[0-9]")));
            Assert.Equal(6, tree.GetTopics("/").Count);
            Assert.Equal(new[] { "A/B2" }, Names(tree.GetTopics(TopicSelector.Parse("A/B2"))));
            // The invalid "c/[" entry is skipped rather than failing the lookup, so the two valid
            // names are still found.
            Assert.Equal(new[] { "A/B2", "X/B3" }, Names(tree.GetTopics(new TopicSet("A/B2", "X/B3", "c/["))));
        }

        [Fact]
        public void TopicLoadersAreFoundByTheFirstMatchingPattern()
        {
            var manager = new Manager();
            var below = new Loader();
            var any = new Loader();
            // Loaders are checked in the order added, so "A/" wins for "A/B" until it is removed
            // and "/" takes over; removing it again returns false.
            manager.AddTopicLoader(below, "A/");
            manager.AddTopicLoader(any, "/");

            Assert.Same(below, manager.GetTopicLoader("A/B"));
            Assert.Same(any, manager.GetTopicLoader("X"));
            Assert.True(manager.RemoveTopicLoader(below));
            Assert.Same(any, manager.GetTopicLoader("A/B"));
            Assert.False(manager.RemoveTopicLoader(below));
        }

        [Fact]
        public void TopicDataIsUpdatedLoadedAndReportsChanges()
        {
            var manager = new Manager();
            var data = new TextData();
            var listener = new Listener();
            data.AddListener(listener);
            var topic = manager.AddTopic("D", null, new TopicDetails(data));

            var update = new DeltaMessage("D");
            update.Put("v1");
            // Update outside a StartUpdate/EndUpdate block throws; UpdateAndPublish runs the whole
            // block itself and returns true because "" became "v1".
            Assert.Throws<DiffusionAPIException>(() => data.Update(update));
            Assert.True(data.UpdateAndPublish(update));

            var load = data.GetLoadMessage();
            Assert.Same(topic, data.Topic);
            Assert.Equal("D", load.TopicName);
            Assert.Equal("v1", load.AsString());
            Assert.Equal(1, listener.Changes);

            // Sending "v1" again changes nothing, so the listener count stays at 1.
            data.StartUpdate();
            data.Update(update);
            data.EndUpdate();
            Assert.Equal(1, listener.Changes);
            // A TextData never added to any topic cannot start an update.
            Assert.Throws<DiffusionAPIException>(() => new TextData().StartUpdate());

            // Concurrent updates take the block in turn.
            data.UpdateMs = 300;
            // Both tasks sleep 300 ms inside UpdateSupport; a peak of 1 shows they never
            // overlapped, and both report a change because v2 and v3 each differ from whichever
            // value was committed before them, raising the count to 3.
            var updates = new[] { "v2", "v3" }.Select(v => Task.Run(() => { var delta = new DeltaMessage("D"); delta.Put(v); return data.UpdateAndPublish(delta); })).ToArray();
            Assert.True(Task.WhenAll(updates).Result.All(changed => changed));
            Assert.Equal(1, data.MostUpdating);
            Assert.Equal(3, listener.Changes);

            // A load that failed half-built is not handed out later.
            data.FailLoad = true;
            Assert.Throws<FormatException>(() => data.GetLoadMessage());
            data.FailLoad = false;
            // After the failed load, the next one is built again from the current Value, v2 or v3
            // depending on which task ran last.
            Assert.Equal(data.Value, data.GetLoadMessage().AsString());
        }
    }
}
