using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvteNex.DiffusionCore.Threading
{
    /// <summary>
    /// A task scheduler that runs at most a fixed number of tasks at once on thread pool threads,
    /// starting them in the order they were queued. With a level of 1 tasks run one after another.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// Set while the current thread is running this scheduler's tasks, so a task waited on from
        /// one of them may run inline instead of waiting for a free worker.
        /// </summary>
        [ThreadStatic]
        private static bool thisThreadIsProcessingTasks;

        /// <summary>
        /// Queued tasks not yet started; also the lock for theRunningWorkers.
        /// </summary>
        private readonly LinkedList<Task> theTasks = new LinkedList<Task>();

        private readonly int theMaximumConcurrencyLevel;

        private int theRunningWorkers;

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a level below 1.
        /// </summary>
        public LimitedConcurrencyLevelTaskScheduler(int maximumConcurrencyLevel)
        {
            if (maximumConcurrencyLevel < 1)
            {
                throw new ArgumentOutOfRangeException("maximumConcurrencyLevel");
            }
            theMaximumConcurrencyLevel = maximumConcurrencyLevel;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return theMaximumConcurrencyLevel; }
        }

        protected override void QueueTask(Task task)
        {
            lock (theTasks)
            {
                theTasks.AddLast(task);
                if (theRunningWorkers < theMaximumConcurrencyLevel)
                {
                    theRunningWorkers++;
                    ThreadPool.UnsafeQueueUserWorkItem(state => RunTasks(), null);
                }
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (!thisThreadIsProcessingTasks)
            {
                return false;
            }
            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }
            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (theTasks)
            {
                return theTasks.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (theTasks)
            {
                return new List<Task>(theTasks);
            }
        }

        /// <summary>
        /// One worker: runs queued tasks in order until the queue is empty, then gives up its slot.
        /// </summary>
        private void RunTasks()
        {
            thisThreadIsProcessingTasks = true;
            try
            {
                while (true)
                {
                    Task task;
                    lock (theTasks)
                    {
                        if (theTasks.Count == 0)
                        {
                            theRunningWorkers--;
                            return;
                        }
                        task = theTasks.First.Value;
                        theTasks.RemoveFirst();
                    }
                    TryExecuteTask(task);
                }
            }
            finally
            {
                thisThreadIsProcessingTasks = false;
            }
        }
    }
}
