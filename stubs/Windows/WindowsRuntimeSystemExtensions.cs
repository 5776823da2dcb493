// Stand-in for System.Runtime.WindowsRuntime's WindowsRuntimeSystemExtensions: AsTask and await on WinRT async types.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// An IAsyncAction not made by TaskAsync throws InvalidCastException here.
        /// </summary>
        public static Task AsTask(this IAsyncAction source) => ((TaskAsync<bool>)source).Task;

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((TaskAsync<TResult>)source).Task;

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}
