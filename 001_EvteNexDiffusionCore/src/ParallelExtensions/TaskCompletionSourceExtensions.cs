using System;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;

namespace EvteNex.DiffusionCore.ParallelExtensions
{
    /// <summary>
    /// Useful methods for TaskCompletionSources when building
    /// your own asynchronous APIs
    /// </summary>
    internal static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Helper method for mirroring a generic task's completed state
        /// into a result setter.  Commonly used when redirecting one async API
        /// to another: the result setter is the wrapper task completion source
        /// and the task is what is returned from a call to the other API.
        /// </summary>
        /// <typeparam name="TResult">The type of the task's result.  May be Task{VoidTaskResult} for no result.</typeparam>
        /// <param name="resultSetter">The task completion source.</param>
        /// <param name="task">The task whose completion state should be transferred to the task completion source.</param>
        public static void SetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task task)
        {
            Contract.Requires(resultSetter != null);
            Contract.Requires(task != null);

            // The task must already be finished. A pending or running task throws
            // InvalidOperationException instead of waiting.
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    // A non-generic task, or one with a different result type, completes the
                    // source with default(TResult), for example null or 0. SetResult throws if the
                    // source has already completed.
                    resultSetter.SetResult(task is Task<TResult> ? ((Task<TResult>) task).Result : default(TResult));
                    break;
                case TaskStatus.Faulted:
                    // The inner exceptions are passed on so the source faults with the original
                    // exceptions and not a nested AggregateException.
                    resultSetter.SetException(task.Exception.InnerExceptions);
                    break;
                case TaskStatus.Canceled:
                    // Cancellation is copied without any token or reason.
                    resultSetter.SetCanceled();
                    break;
                default:
                    throw new InvalidOperationException("The task was not completed.");
            }
        }

        /// <summary>
        /// Helper method for mirroring a generic task's completed state
        /// into a result setter.  Commonly used when redirecting one async API
        /// to another: the result setter is the wrapper task completion source
        /// and the task is what is returned from a call to the other API.
        /// </summary>
        /// <typeparam name="TResult">The result type of the completed task.</typeparam>
        /// <param name="resultSetter">The task completion source.</param>
        /// <param name="task">The task whose completion state should be transferred to the task completion source.</param>
        public static void SetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task<TResult> task)
        {
            // The cast selects the Task overload. Without it, the call would bind to this method
            // again and recurse forever.
            SetFromTask<TResult>(resultSetter, (Task) task);
        }

        /// <summary>
        /// Helper method for mirroring a generic task's completed state
        /// into a result setter.  Returns a boolean to indicate if the properties where set on the resultSetter.
        /// </summary>
        /// <typeparam name="TResult">The type of the task's result.  May be Task{VoidTaskResult} for no result.</typeparam>
        /// <param name="resultSetter">The task completion source.</param>
        /// <param name="task">The task whose completion state should be transferred to the task completion source.</param>
        /// <returns>Indicates if the completion state was transferred to the resultSetter.</returns>
        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task task)
        {
            Contract.Requires(resultSetter != null);
            Contract.Requires(task != null);

            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    // Returns false instead of throwing if the source already completed. A task
                    // that has not finished still throws InvalidOperationException.
                    return resultSetter.TrySetResult(task is Task<TResult> ? ((Task<TResult>) task).Result : default(TResult));
                case TaskStatus.Faulted:
                    // The inner exceptions are passed on so the source does not wrap them in a
                    // second AggregateException.
                    return resultSetter.TrySetException(task.Exception.InnerExceptions);
                case TaskStatus.Canceled:
                    return resultSetter.TrySetCanceled();
                default:
                    throw new InvalidOperationException("The task was not completed.");
            }
        }

        /// <summary>
        /// Helper method for mirroring a generic task's completed state
        /// into a result setter.  Returns a boolean to indicate if the properties where set on the resultSetter.
        /// </summary>
        /// <typeparam name="TResult">The result type of the completed task.</typeparam>
        /// <param name="resultSetter">The task completion source.</param>
        /// <param name="task">The task whose completion state should be transferred to the task completion source.</param>
        /// <returns>Indicates if the completion state was transferred to the resultSetter.</returns>
        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task<TResult> task)
        {
            // The cast selects the Task overload. Without it, overload resolution would pick this
            // method and recurse.
            return TrySetFromTask<TResult>(resultSetter, (Task) task);
        }
    }
}
