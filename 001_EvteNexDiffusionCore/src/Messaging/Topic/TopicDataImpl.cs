using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>Abstract base class for all topic data implementations.</summary>
    public abstract class TopicDataImpl : ITopicData
    {
        /// <summary>Common initialisation from a topic load message.</summary>
        /// <param name="message">Topic load message.</param>
        protected abstract void InitialiseSupport(ITopicMessage message);

        /// <summary>Common preparation from topic request. Specialisation varies, but at very least implementations
        /// should call <see cref="HasTopic"/>.</summary>
        protected abstract void PrepareTopicData();

        /// <summary>Prepare the load message ready for publishing.</summary>
        /// <param name="topicLoad">Message into which to inject the topic load payload.</param>
        protected abstract void PopulateTopicLoad(ITopicMessage topicLoad);

        /// <summary>Implementation of the startUpdate method for subclasses to override. Typically a final call to the
        /// parent method is used before any additional action is performed.</summary>
        protected abstract void StartUpdateSupport();

        /// <summary>Implementation of the update method for subclasses to override. Typically a final call to the parent
        /// method is used before any additional action is performed.</summary>
        /// <param name="message">Message to potentially update the topic.</param>
        protected abstract bool UpdateSupport(ITopicMessage message);

        /// <summary>Implementation of the abortUpdate method for subclasses to override. Typically a final call to the
        /// parent method is used before any additional action is performed.</summary>
        protected abstract void AbortUpdateSupport();

        /// <summary>Implementation of the endUpdate method for subclasses to override. Typically a final call to the
        /// parent method is used before the boolean return value is utilised to generate the result:
        /// <ul>
        /// <li>true indicates to the caller that the last update had changes and that a topic update message should be
        /// sent out; and</li>
        /// <li>false indicates that the last update did not change and a topic update is not required.</li>
        /// </ul></summary>
        protected abstract bool EndUpdateSupport();

        /// <summary>Prepare the delta message ready for publishing.</summary>
        /// <param name="message">Message to hold the delta payload.</param>
        protected abstract void PopulateDeltaMessage(ITopicMessage message);

        /// <summary>
        /// Cached load message, built lazily by GetLoadMessage and cleared whenever the topic
        /// changes or a committed update makes it stale.
        /// </summary>
        private ITopicMessage TopicLoadMessage { get; set; }

        /// <summary>
        /// True only between a successful StartUpdate and the matching EndUpdate or AbortUpdate;
        /// Update and delta generation throw outside that window.
        /// </summary>
        private bool IsUpdating { get; set; }

        /// <summary>
        /// Set when Update or delta building fails; once set, EndUpdate aborts instead of
        /// committing and further updates in the block are refused.
        /// </summary>
        private bool HasUpdateErrors { get; set; }

        /// <summary>Indicates whether this data is attached to a topic.</summary>
        /// <returns>True if attached to a topic.</returns>
        protected bool HasTopic
        {
            // Initialise is refused once this is true, so initialisation must happen before the
            // data is attached.
            get { return theTopic != null; }
        }

        /// <summary>Default constructor.</summary>
        protected TopicDataImpl()
        {
            // The last update time starts at construction, so data that has never been updated
            // still reports a time.
            theLastUpdateTime = Convert.ToInt64(Utils.GetCurrentTimeMillis());
            // DefaultLockTimeout is set here but LockTimeout is left at zero, so Lock polls
            // TryEnter with a zero wait until someone sets LockTimeout.
            DefaultLockTimeout = 5000;
        }

        private ITopic theTopic;
        private long theLastUpdateTime;
        private Set<ITopicDataListener> theListeners;
        private bool thisHasListeners;

        /// <summary>Default topic data lock timeout.</summary>
        /// <returns>Topic data lock timeout.</returns>
        public int DefaultLockTimeout { get; set; }

        /// <summary>The type of this topic data. This is a read-only attribute of the concrete topic data
        /// implementation.</summary>
        /// <returns>Value from the TopicDataType enumeration.</returns>
        public TopicDataType Type { get; set; }

        /// <summary>The topic to which this topic data is attached.</summary>
        /// <returns>Attached topic.</returns>
        /// <exception cref="DiffusionAPIException">Topic is already attached.</exception>
        public ITopic Topic
        {
            get { return theTopic; }

            set
            {
                // Lock is taken before the attached check so two threads cannot both see a null
                // topic and attach.
                Lock();
                try
                {
                    // A topic can be attached only once; a second assignment throws, even if it
                    // names the same topic.
                    if (theTopic != null)
                    {
                        throw new DiffusionAPIException(
                            String.Format("Topic data is already associated with topic '{0}'",
                                          theTopic));
                    }

                    theTopic = value;
                    // Any cached load was built for no topic or another topic, so it is dropped
                    // before subclasses prepare.
                    TopicLoadMessage = null;
                    PrepareTopicData();
                }
                finally
                {
                    Unlock();
                }
            }
        }

        /// <summary>Initialise the data from a topic load message.</summary>
        /// <param name="message">Data to initialise.</param>
        public void Initialise(ITopicMessage message)
        {
            lock (this)
            {
                // Initialisation is allowed only while detached, so an attached topic's state is
                // changed only through update blocks.
                CheckInitialiseAllowed();
                InitialiseSupport(message);
            }
        }

        /// <summary>Start an update block.</summary>
        /// <exception cref="DiffusionAPIException">Data is not attached to a topic.</exception>
        public void StartUpdate()
        {
            // The attached check runs before the lock, so a topic attached concurrently may not be
            // seen here.
            if (Topic == null)
            {
                throw new DiffusionAPIException("Topic data is not attached to a topic.");
            }

            lock (this)
            {
                /*
                    * Start the update.
                    */
                try
                {
                    StartUpdateSupport();
                    // IsUpdating is set only after the subclass start succeeds, so a failed start
                    // leaves no open block.
                    IsUpdating = true;
                }
                catch (Exception)
                {
                    IsUpdating = false;
                    // The original exception is not kept as the inner exception, so its detail is
                    // lost to callers.
                    throw new DiffusionAPIException("Unable to start update.");
                }
            }
        }

        /// <summary>End an update block.</summary>
        /// <exception cref="DiffusionAPIException">There are update errors.</exception>
        public void EndUpdate()
        {
            var updated = false;

            // Ending when no block is open does nothing to the data, but listeners are still
            // checked below.
            if (IsUpdating)
            {
                try
                {
                    // A block with errors is rolled back, never committed, even if EndUpdate is
                    // called rather than AbortUpdate.
                    if (HasUpdateErrors)
                    {
                        AbortUpdateSupport();
                    }
                    else if (EndUpdateSupport())
                    {
                        theLastUpdateTime = Convert.ToInt64(Utils.GetCurrentTimeMillis());
                        // A committed change makes the cached load stale, so the next
                        // GetLoadMessage rebuilds it.
                        TopicLoadMessage = null;
                        updated = true;
                    }
                }
                finally
                {
                    // Block state is reset in finally so a throwing subclass end or abort still
                    // leaves the data ready for a new block.
                    IsUpdating = false;
                    HasUpdateErrors = false;
                }
            }

            /*
                * Notify listeners if the topic was updated.
                */

            if (thisHasListeners)
            {
                if (updated)
                {
                    List<ITopicDataListener> aListeners = null;
                    lock (this)
                    {
                        if (thisHasListeners)
                        {
                            // Listeners are copied under the lock and called outside it, so a
                            // listener may add or remove listeners without deadlock or a modified
                            // collection.
                            aListeners = new List<ITopicDataListener>(theListeners);
                        }
                    }

                    if (aListeners != null)
                    {
                        foreach (ITopicDataListener aListener in aListeners)
                        {
                            try
                            {
                                aListener.TopicDataChanged(this);
                            }
                            catch (Exception)
                            {
                                LogService.Error(String.Format(
                                    "Failure in ITopicDataListener '{0}' TopicDataChanged method.", aListener));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Abort an update block.</summary>
        /// <exception cref="DiffusionAPIException">There are update errors.</exception>
        public void AbortUpdate()
        {
            // Aborting with no open block does nothing, so calling AbortUpdate twice is harmless.
            if (IsUpdating)
            {
                try
                {
                    AbortUpdateSupport();
                }
                finally
                {
                    IsUpdating = false;
                    HasUpdateErrors = false;
                }
            }
        }

        /// <summary>Update the state of this topic from the content of the topic update message. This must be called between
        /// startUpdate and either endUpdate or abortUpdate.</summary>
        /// <param name="message">Topic update message.</param>
        /// <exception cref="DiffusionAPIException">Update of topic data failed.</exception>
        public bool Update(ITopicMessage message)
        {
            // A null message is ignored and reports no change, without checking that a block is
            // open.
            if (message == null)
            {
                return false;
            }

            // Throws unless a block is open and free of errors.
            CheckUpdateAllowed();

            try
            {
                // Only DataMessageImpl messages are applied; any other message type returns false
                // without changing the data.
                var aMessage = message as DataMessageImpl;
                if (aMessage != null)
                {
                    /*
                        * Save the current buffer position to be restored after
                        * the update.
                        */
                    int aBufferPosition = aMessage.BufferPosition();

                    /*
                        * Prepare to re-read the message.
                        */
                    message.Rewind();

                    // If UpdateSupport throws, the buffer position is not restored and the block
                    // is marked as failed.
                    bool aResult = UpdateSupport(message);

                    aMessage.BufferPosition(aBufferPosition);

                    return aResult;
                }
            }
            catch (Exception)
            {
                // Marking the block failed makes a later EndUpdate abort rather than commit a
                // partial change.
                HasUpdateErrors = true;
                throw new DiffusionAPIException("Update of topic data failed.");
            }
            return false;
        }

        /// <summary>Update topic data then publish if it has subscribers.</summary>
        /// <param name="message">The update message.</param>
        /// <returns>True if topic actually updated.</returns>
        public bool UpdateAndPublish(ITopicMessage message)
        {
            // The topic stays locked for the whole block, so a concurrent caller waits rather than
            // sharing it. Start and end are paired by finally, so an exception from Update or
            // publishing still closes the block; with errors recorded it is aborted.
            Lock();
            try
            {
                StartUpdate();
                try
                {
                    if (Update(message))
                    {
                        // Building a delta is skipped when no one is subscribed, but a change still
                        // returns true and is committed.
                        if (theTopic.HasSubscribers())
                        {
                            PublishMessage(GenerateDeltaMessage());
                        }
                        return true;
                    }
                    return false;
                }
                finally
                {
                    EndUpdate();
                }
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>Get a topic load message for this data.</summary>
        /// <returns>Topic load message.</returns>
        /// <exception cref="DiffusionAPIException">Data is not attached to a topic.</exception>
        public ITopicMessage GetLoadMessage()
        {
            if (theTopic == null)
            {
                throw new DiffusionAPIException("Topic data is not attached to a topic.");
            }

            // Stays true unless this call sets the ack flag on the load; it controls whether the
            // cached load is kept.
            bool keepCachedLoad = true;

            lock (this)
            {
                try
                {
                    if (TopicLoadMessage == null)
                    {
                        /*
                            * Build the topic load.
                            */
                        TopicLoadMessage = theTopic.CreateLoadMessage();
                        // A load that needs an ack is not reused: the finally block clears the
                        // cache so every caller builds its own.
                        if (LoadAckRequired)
                        {
                            TopicLoadMessage.SetAckRequired();
                            keepCachedLoad = false;
                        }

                        var aLoadHeaders = LoadHeaders;
                        if (aLoadHeaders != null)
                        {
                            TopicLoadMessage.SetHeaders(aLoadHeaders);
                        }

                        PopulateTopicLoad(TopicLoadMessage);
                    }

                    // Rewind lets each caller read the shared cached message from the start.
                    TopicLoadMessage.Rewind();
                    return TopicLoadMessage;
                }
                catch (Exception)
                {
                    // A half-built load is dropped on any failure so the next call starts again.
                    TopicLoadMessage = null;
                    throw;
                }
                finally
                {
                    if (!keepCachedLoad)
                    {
                        // This runs after the return value has been taken, so the caller still
                        // receives the message that was built.
                        TopicLoadMessage = null;
                    }
                }
            }
        }

        /// <summary>Get a topic delta message for this attached data.</summary>
        /// <param name="headers">Headers to be attached to the message.</param>
        /// <returns>Delta message.</returns>
        public ITopicMessage GenerateDeltaMessage(params string[] headers)
        {
            // Needs an open update block with no errors; throws otherwise.
            return GenerateDeltaMessageSupport(false, headers);
        }

        /// <summary>Get a topic ack'd delta message for this attached data.</summary>
        /// <param name="headers">Headers to be attached to the message.</param>
        /// <returns>Delta message.</returns>
        public ITopicMessage GenerateAckDeltaMessage(params string[] headers)
        {
            return GenerateDeltaMessageSupport(true, headers);
        }

        /// <summary>Returns an indicator as to whether the delta message contains changes.</summary>
        /// <returns>
        ///   <c>true</c> if [has changes]; otherwise, <c>false</c>.
        /// </returns>
        public bool HasChanges { get; set; }

        /// <summary>Publish a message to all subscribed clients.</summary>
        /// <param name="message">The message to publish on this topic.</param>
        /// <exception cref="DiffusionAPIException">Data is not attached to a
        /// topic.</exception>
        public void PublishMessage(ITopicMessage message)
        {
            if (Topic == null)
            {
                throw new DiffusionAPIException("Data is not attached to a topic.");
            }

            // TopicProvider is not checked for null here.
            Topic.TopicProvider.PublishMessage(message);
        }

        /// <summary>Publish a message exclusively to a specific client.</summary>
        /// <param name="message">The message to publish.</param>
        /// <param name="client">The client to which the message will be sent.</param>
        /// <exception cref="DiffusionAPIException">Data is not attached to a
        /// topic.</exception>
        public void PublishExclusiveMessage(ITopicMessage message, ITopicClient client)
        {
            if (Topic == null)
            {
                throw new DiffusionAPIException("Data is not attached to a topic.");
            }

            Topic.TopicProvider.PublishExclusiveMessage(message, client);
        }

        /// <summary>The length of time to wait when trying to acquire the lock on this topic data.</summary>
        /// <returns>Timeout in milliseconds.</returns>
        public int LockTimeout { get; set; }

        /// <summary>The headers to use when generating the topic load messages.</summary>
        /// <returns></returns>
        public string[] LoadHeaders { get; set; }

        /// <summary>The acknowledgement flag to use when generating topic load messages.</summary>
        /// <returns>True if load acknowledgements are required.</returns>
        public bool LoadAckRequired { get; set; }

        /// <summary>Add topic data listener. If topic data listener is added then <see
        /// cref="ITopicDataListener.TopicDataChanged(ITopicData)"/> method is called after update.</summary>
        /// <param name="listener">Topic listener.</param>
        /// <returns>True if this call caused listener to be added; false if listener is already added.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool AddListener(ITopicDataListener listener)
        {
            if (theListeners == null)
            {
                theListeners = new Set<ITopicDataListener>();
            }

            // Set ignores duplicates, so adding the same listener twice returns false and notifies
            // it only once.
            if (theListeners.Add(listener))
            {
                thisHasListeners = true;
                return true;
            }
            return false;
        }

        /// <summary>Remove topic data listener. If topic data listener is removed it will no longer receive <see
        /// cref="ITopicDataListener.TopicDataChanged(ITopicData)" /> invocations.</summary>
        /// <param name="listener">Topic listener.</param>
        /// <returns>True if this call caused listener to be removed; false if listener wasn't added.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool RemoveListener(ITopicDataListener listener)
        {
            if ((theListeners != null) && theListeners.Remove(listener))
            {
                if (theListeners.Count == 0)
                {
                    // The flag is cleared only when the set becomes empty, so the unlocked fast
                    // path in EndUpdate skips work once no listeners remain.
                    thisHasListeners = false;
                }
                return true;
            }
            return false;
        }

        /// <summary>Lock the topic.</summary>
        public void Lock()
        {
            // Retries without limit; LockTimeout only sets how long each attempt waits, so this
            // can block forever. A negative LockTimeout makes a single attempt wait indefinitely.
            do
            {
                // Patiently wait
            } while (!Monitor.TryEnter(this, LockTimeout));
        }

        /// <summary>Unlock the topic.</summary>
        public void Unlock()
        {
            // Must be called by the thread that called Lock; Monitor.Exit throws otherwise.
            Monitor.Exit(this);
        }

        /// <summary>Set the topic. <b>Do not use this method unless you are creating your own topic data as part of a new
        /// implementation. Copies of this method exist in every implementation.</b> This method should never be called for
        /// any pre-existing topic data implementations provided in any version of DiffusionCore.</summary>
        /// <param name="topic">Topic for which this data is required.</param>
        public void SetTopic(ITopic topic)
        {
            lock (this)
            {
                // The Topic setter throws if a topic is already attached, so SetTopic cannot
                // reattach. Clearing and preparing here repeats what the setter has already done.
                Topic = topic;
                TopicLoadMessage = null;
                PrepareTopicData();
            }
        }

        /// <summary>Check that initialisation is possible based on the topic data state.</summary>
        /// <exception cref="DiffusionAPIException">Topic data is already attached to a topic.</exception>
        protected void CheckInitialiseAllowed()
        {
            if (HasTopic)
            {
                throw new DiffusionAPIException("Topic data cannot be initialised when attached to a topic.");
            }
        }

        /// <summary>Check whether update is allowed according to the state of this data object.</summary>
        /// <exception cref="DiffusionAPIException">Not locked for update.</exception>
        /// <exception cref="DiffusionAPIException">HasUpdateErrors is true.</exception>
        protected void CheckUpdateAllowed()
        {
            // IsUpdating is one flag for the instance, not per thread, so a block opened by any
            // thread satisfies this check.
            if (!IsUpdating)
            {
                throw new DiffusionAPIException("Data is not locked for update by the current thread.");
            }
            if (HasUpdateErrors)
            {
                throw new DiffusionAPIException("Errors have occurred in this update block.");
            }
        }

        /// <summary>Get a topic delta message for this attached data.</summary>
        /// <param name="ack">If the message requires acknowledgment.</param>
        /// <param name="headers">Headers to be attached to the message.</param>
        /// <returns>Created message.</returns>
        /// <exception cref="DiffusionAPIException">Current update block was
        /// not started.</exception>
        /// <exception cref="DiffusionAPIException">If message could not be
        /// created due to error in the parameters</exception>
        private ITopicMessage GenerateDeltaMessageSupport(bool ack, params string[] headers)
        {
            // A delta describes the change in the open block, so it can only be built inside one.
            if (!IsUpdating)
            {
                throw new DiffusionAPIException("There is no current update block.");
            }
            if (HasUpdateErrors)
            {
                throw new DiffusionAPIException("Errors have occurred in this update block.");
            }

            try
            {
                ITopicMessage aDeltaMessage = Topic.CreateDeltaMessage();
                if (ack)
                {
                    aDeltaMessage.AckRequired = true;
                }
                // With no headers, params passes an empty array, not null.
                aDeltaMessage.SetHeaders(headers);
                // Without changes the delta is sent with headers but no body.
                if (HasChanges)
                {
                    PopulateDeltaMessage(aDeltaMessage);
                }

                aDeltaMessage.Rewind();
                return aDeltaMessage;
            }
            catch (Exception aPossibleParameterError)
            {
                // A failed delta marks the block failed, so the update is rolled back at
                // EndUpdate.
                HasUpdateErrors = true;
                throw new DiffusionAPIException("Unable to build delta message: " +
                                                aPossibleParameterError.Message);
            }
        }
    }
}
