/*
 * Routes each incoming topic message to registered listeners along two paths. Priority listeners
 * are keyed by exact topic name, and every one of them is called. Pattern listeners sit under
 * parsed selectors in an ordered dictionary, and their deduplicated list for a topic name is
 * computed once and cached. Adding a selector drops the cached names it matches, and removing a
 * listener prunes it from cached lists. Deleting a topic drops its cache entry and its priority
 * listeners. A listener that throws is logged without stopping delivery to the rest.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteNex.DiffusionCore.Logging;

    using Wintellect.PowerCollections;

    public class TopicListeners : ITopicDeletionListener
    {
        /// <summary>
        /// A null value caches the fact that no listener matches that topic name, so the selectors
        /// are not scanned again. The listeners of a name are kept in selector order.
        /// </summary>
        private readonly Dictionary<string, List<ITopicListener>> theCache = new Dictionary<string, List<ITopicListener>>();

        /// <summary>
        /// Exact topic name to priority listeners. The true argument allows the same listener to be
        /// stored more than once under one name, and each stored entry is called.
        /// </summary>
        private readonly MultiDictionary<string, ITopicListener> thePriorityListeners =
            new MultiDictionary<string, ITopicListener>(true);

        /// <summary>
        /// Selector to listener set, kept in order. Priority selectors are inserted at index 0, and
        /// this order decides which pattern listener sees a message first.
        /// </summary>
        private readonly GenericOrderedDictionary<TopicSelector, Set<ITopicListener>> theTopicListeners =
            new GenericOrderedDictionary<TopicSelector, Set<ITopicListener>>();

        public TopicListeners()
        {
        }

        /// <summary>
        /// Set true by every successful add. It is cleared only when, after a removal, both the
        /// selector map and the priority map are empty.
        /// </summary>
        public bool HasTopicListeners { get; set; }

        public void AddPriorityTopicListener(string topicName, ITopicListener listener)
        {
            lock ( this )
            {
                if (listener == null)
                {
                    return;
                }
                // The key is the literal topic name, not a pattern, so only messages whose
                // TopicName equals it reach this listener.
                thePriorityListeners.Add(topicName, listener);
                HasTopicListeners = true;
            }
        }

        /// <summary>
        /// Parses each non-null entry of the set into a selector. A null listener, or a null or
        /// empty set, is ignored without error.
        /// </summary>
        public void AddTopicListener(ITopicListener listener, TopicSet topicSet, bool hasPriority = false)
        {
            if (listener == null)
            {
                return;
            }
            if (topicSet == null || topicSet.IsEmpty)
            {
                return;
            }

            var selectors = (from topicPattern in topicSet where topicPattern != null select TopicSelector.Parse(topicPattern)).ToList();
            AddTopicSelectors(selectors, listener, hasPriority);
        }

        /// <summary>
        /// Works like the set overload, for an array of patterns. Because hasPriority comes before
        /// the params array, a call that passes patterns must also pass hasPriority, e.g.
        /// AddTopicListener(l, false, "a/b").
        /// </summary>
        public void AddTopicListener(ITopicListener listener, bool hasPriority = false, params string[] topicPatterns)
        {
            if (listener == null)
            {
                return;
            }
            if (topicPatterns == null || topicPatterns.Length == 0)
            {
                return;
            }

            var selectors = (from topicPattern in topicPatterns where topicPattern != null select TopicSelector.Parse(topicPattern)).ToList();
            AddTopicSelectors(selectors, listener, hasPriority);
        }

        /// <summary>
        /// Removes the listener from every selector set and from every priority name, dropping
        /// selector entries left empty. Returns true if the listener was found in either place.
        /// </summary>
        public bool RemoveTopicListener(ITopicListener topicListener)
        {
            lock ( this )
            {
                // The selectors are enumerated from a copy because emptied entries are removed
                // from theTopicListeners inside the loop.
                Dictionary<TopicSelector, Set<ITopicListener>> copy = new Dictionary<TopicSelector, Set<ITopicListener>>(theTopicListeners);
                bool removed = false;
                foreach (KeyValuePair<TopicSelector, Set<ITopicListener>> entry in copy)
                {
                    var listeners = entry.Value;
                    if (listeners.Remove(topicListener))
                    {
                        removed = true;

                        if (listeners.Count == 0)
                        {
                            theTopicListeners.Remove(entry.Key);
                        }
                    }
                }
                if (removed)
                {
                    // The cache holds only pattern listeners, so it needs pruning only when a
                    // selector set held this listener.
                    UpdateCacheRemove(topicListener);
                }
                {
                    // Priority entries are snapshotted for the same reason; only this listener is
                    // removed from each name key.
                    var priorityEntries = thePriorityListeners.ToList();
                    foreach (var priorityEntry in priorityEntries)
                    {
                        foreach (var priorityListener in priorityEntry.Value.ToList())
                        {
                            if (ReferenceEquals(priorityListener, topicListener))
                            {

                                thePriorityListeners.Remove(priorityEntry.Key, priorityListener);
                                removed = true;
                            }
                        }
                    }
                    
                    
                }
                if ( theTopicListeners.Count == 0 && thePriorityListeners.Count == 0)
                {

                    HasTopicListeners = false;
                }
                return removed;
            }
        }

        // Return true if message handled
        public bool NotifyListeners(IMessageSource messageSource, ITopicMessage message)
        {
            lock ( this )
            {
                bool handled = false;
                // Priority pass: every listener under the exact topic name is called. The message
                // counts as handled as soon as any such listener exists, whatever the listeners
                // return or throw.
                foreach (var entry in thePriorityListeners)
                {
                    if (entry.Key == message.TopicName)
                    {
                        foreach (var listener in entry.Value)
                        {
                            handled = true;
                            try
                            {
                                // Each call gets its own Duplicate() of the message rather than
                                // the shared instance.
                                listener.HandleTopicMessage(messageSource, message.Duplicate());

                            }
                            catch (Exception e)
                            {
                                LogService.Error(
                                    string.Format(
                                        "Failure in priority topic listener '{0}' HandleTopicMessage method: {1}",
                                        listener,
                                        e.Message));
                            }
                        }
                    }
                }
                // Pattern listeners are consulted only when no priority listener exists for this
                // name.
                if (handled)
                {
                    return true;
                } 
                {
                    var listeners = GetTopicListeners(message.TopicName);
                    if (listeners != null)
                    {
                        var copy = listeners.ToList();
                        // Listeners run in cached selector order, and delivery stops at the first
                        // one that returns true. One that throws is logged at critical level and
                        // the next one is tried.
                        foreach (var listener in copy)
                        {
                            try
                            {
                                if (listener.HandleTopicMessage(messageSource, message.Duplicate()))
                                {
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                LogService.Critical(
                                    "Failure in topic listener "
                                    + listener
                                    + " HandleTopicMessage method: "
                                    + e.Message);
                            }
                        }
                    }
                    // No pattern listener matched, or none of them returned true.
                    return false;
                }
            }
        }

        public void ClearCache()
        {
            theCache.Clear();
        }

        public override string ToString()
        {
            return Environment.NewLine + theTopicListeners
                   + Environment.NewLine + theCache;
        }

        /// <summary>
        /// Registers the listener under each selector, creating the set on first use. A new
        /// priority selector goes to index 0, so selectors A then B, both added with priority, end
        /// up ordered B, A. A selector already present keeps its place whatever hasPriority says.
        /// </summary>
        private void AddTopicSelectors(List<TopicSelector> selectors, ITopicListener listener, bool hasPriority = false)
        {
            if (selectors.Count > 0)
            {
                lock ( this )
                {
                    foreach (var selector in selectors)
                    {
                        Set<ITopicListener> listeners;
                        
                        if (!theTopicListeners.TryGetValue(selector, out listeners))
                        {
                            listeners = new Set<ITopicListener>();
                            if ( hasPriority )
                            {
                                theTopicListeners.Insert(0, selector, listeners);
                            }
                            else
                            {
                                theTopicListeners.Add(selector, listeners);
                            }
                        }
                        listeners.Add(listener);
                        // Cached names the selector matches are dropped and rebuilt in selector
                        // order on their next lookup.
                        UpdateCacheAdd(selector);
                    }
                    HasTopicListeners = true;
                }
            }
        }

        /// <summary>
        /// Iterates a snapshot of the keys because entries are removed inside the loop. This
        /// includes names cached as no-match, since they may now gain this listener.
        /// </summary>
        private void UpdateCacheAdd(TopicSelector selector)
        {
            foreach ( var key in theCache.Keys.ToList())
            {
                if ( selector.Matches(key) )
                {
                    theCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes the listener in place from each cached list and leaves names cached as null
        /// untouched. The dictionary is copied first because assigning an entry while enumerating
        /// theCache itself would invalidate the enumerator.
        /// </summary>
        private void UpdateCacheRemove(ITopicListener listener)
        {
            Dictionary<string, List<ITopicListener>> copy = new Dictionary<string, List<ITopicListener>>(theCache);

            foreach ( var entry in copy)
            {
                var cachedListeners = entry.Value;
                if (cachedListeners != null)
                {
                    if (cachedListeners.Remove(listener) && cachedListeners.Count == 0)
                    {
                        // An emptied list is turned back into the null marker rather than removed,
                        // keeping the no-match result cached.
                        theCache[entry.Key] = null;
                    }
                }
            }
        }

        /// <summary>
        /// A cached entry, even a null no-match marker, is returned without scanning the selectors.
        /// The copy keeps callers from holding the cached list, which UpdateCacheRemove edits in
        /// place.
        /// </summary>
        private IEnumerable<ITopicListener> GetTopicListeners(string topicName)
        {
            lock ( this )
            {
                IEnumerable<ITopicListener> listeners = theCache.ContainsKey(topicName) ? theCache[topicName] : FindTopicListeners(topicName);
                if (listeners != null)
                {
                    listeners = new List<ITopicListener>(listeners); // Defensive copy
                }
                return listeners;
            }
        }

        /// <summary>
        /// Walks the selectors in order and appends each matching selector's listeners that are not
        /// already collected. So a listener under two matching selectors appears once, at the first
        /// selector's position. Example: A holds {L1, L2} and B holds {L2, L3}, and both match; the
        /// result is L1 and L2 from A, then only L3 from B.
        /// </summary>
        private IEnumerable<ITopicListener> FindTopicListeners(string topicName)
        {
            var matchingListeners = new List<ITopicListener>();
            foreach (KeyValuePair<TopicSelector, Set<ITopicListener>> entry in theTopicListeners)
            {
                if (entry.Key.Matches(topicName))
                {
                    matchingListeners.AddRange(entry.Value.Except(matchingListeners).ToList());
                }
            }
            if (matchingListeners.Count == 0)
            {
                // Dictionary.Add is used here because GetTopicListeners calls this only, under the
                // same lock, for names absent from the cache.
                theCache.Add(topicName, null);
                return null;
            }
            theCache.Add(topicName, matchingListeners);
            return matchingListeners;
        }

        /// <summary>
        /// Discards the deleted name's cached listener list and all priority listeners for that
        /// exact name. Pattern listeners stay, so they will match a topic created later under the
        /// same name.
        /// </summary>
        public void TopicDeleted(string topicName)
        {
            if ( theCache.ContainsKey(topicName) )
            {
                lock ( this )
                {
                    if ( theCache.ContainsKey(topicName) )
                    {
                        theCache.Remove(topicName);
                    }
                }
            }
            if ( thePriorityListeners.ContainsKey(topicName) )
            {
                lock ( this )
                {
                    if ( thePriorityListeners.ContainsKey(topicName) )
                    {
                        thePriorityListeners.Remove(topicName);
                    }
                }
            }
        }
    }
}
