// Stand-in for WinRT Windows.Foundation (Windows.winmd): the async operation types and the typed event handler.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>
    /// An async action or operation carried by a Task.
    /// </summary>
    internal sealed class TaskAsync<TResult> : IAsyncAction, IAsyncOperation<TResult>
    {
        public TaskAsync(Task<TResult> task)
        {
            Task = task;
        }

        public Task<TResult> Task { get; }
    }

    internal static class TaskAsync
    {
        public static IAsyncOperation<TResult> FromResult<TResult>(TResult result) => new TaskAsync<TResult>(Task.FromResult(result));

        public static IAsyncAction Completed() => new TaskAsync<bool>(Task.FromResult(true));

        public static TaskAsync<TResult> Failed<TResult>(Exception error)
        {
            var source = new TaskCompletionSource<TResult>();
            source.SetException(error);
            return new TaskAsync<TResult>(source.Task);
        }
    }
}
