/*
 * Wraps a Task<TResult> in properties that data binding can observe. When the task finishes, a
 * continuation raises PropertyChanged for IsCompleted and then for the properties that match the
 * outcome. Every property reads the task's state afresh, so a task that was already complete at
 * construction needs no notifications.
 */
namespace CoreLibraries.Controls
{
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class TaskCompletionNotifier<TResult> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TaskCompletionNotifier(Task<TResult> task)
        {
            Task = task;
            if (!task.IsCompleted)
            {
                // With a synchronization context present, such as a UI thread, the notifications
                // are raised on that context. Without one, the current task scheduler is used.
                var scheduler = (SynchronizationContext.Current == null) ? TaskScheduler.Current : TaskScheduler.FromCurrentSynchronizationContext();

                task.ContinueWith(t =>
                {
                    // Copied into a local so the null check and the calls use the same delegate
                    // list. If nobody is subscribed when the task ends, no notification is sent.
                    var propertyChanged = PropertyChanged;
                    if (propertyChanged != null)
                    {
                        propertyChanged(this, new PropertyChangedEventArgs("IsCompleted"));
                        // Cancelled tasks raise IsCanceled, faulted tasks raise IsFaulted and
                        // ErrorMessage, and successful tasks raise IsSuccessfullyCompleted and
                        // Result.
                        if (t.IsCanceled)
                            propertyChanged(this, new PropertyChangedEventArgs("IsCanceled"));
                        else if (t.IsFaulted)
                        {
                            propertyChanged(this, new PropertyChangedEventArgs("IsFaulted"));
                            propertyChanged(this, new PropertyChangedEventArgs("ErrorMessage"));
                        }
                        else
                        {
                            propertyChanged(this, new PropertyChangedEventArgs("IsSuccessfullyCompleted"));
                            propertyChanged(this, new PropertyChangedEventArgs("Result"));
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, scheduler);
            }
        }

        public Task<TResult> Task { get; private set; }

        public TResult Result
        {
            // Reads Task.Result only after successful completion, so a pending, cancelled or
            // faulted task never blocks or throws here and yields default(TResult).
            get { return (Task.Status == TaskStatus.RanToCompletion) ? Task.Result : default(TResult); }
        }

        public bool IsCompleted
        {
            get { return Task.IsCompleted; }
        }

        public bool IsSuccessfullyCompleted
        {
            get { return Task.Status == TaskStatus.RanToCompletion; }
        }

        public bool IsCanceled
        {
            get { return Task.IsCanceled; }
        }

        public bool IsFaulted
        {
            get { return Task.IsFaulted; }
        }

        public string ErrorMessage
        {
            // Task.Exception is the AggregateException wrapping the fault; it is null unless the
            // task faulted.
            get { return Task.Exception?.Message; }
        }

    }
}
