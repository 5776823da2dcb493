using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLibraries.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Runs a task without awaiting it. Because the method is async void, an exception
        /// rethrown here goes to the synchronization context that was current when Forget was
        /// called, or to the thread pool if there was none. With throwExeption false, faults are
        /// swallowed.
        /// </summary>
        public static async void Forget(this Task task, bool throwExeption = true)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (throwExeption)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Gives the task's result, or throws OperationCanceledException as soon as the token is
        /// cancelled; the task itself keeps running.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (task != await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Gives the task's result, or throws TimeoutException when it does not end within the
        /// timeout; the task itself keeps running.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            if (task != await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false))
            {
                throw new TimeoutException();
            }
            return await task.ConfigureAwait(false);
        }
    }
}
