/*
 * Runs tasks on dedicated background threads of a chosen priority instead of the thread pool.
 * QueueTask adds each task to a blocking queue. On the first call, it also starts
 * MaximumConcurrencyLevel threads that consume the queue until Dispose cancels the shared token.
 * Inlining is refused, so every task runs on these threads at their priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using CoreLibraries.Extensions;

namespace CoreLibraries.Common
{
    public class PriorityScheduler : TaskScheduler, IDisposable
    {
        /// <summary>
        /// Five shared schedulers, one per thread priority, each using the processor-count default.
        /// </summary>
        public static PriorityScheduler Highest = new PriorityScheduler("DefaultHighest", ThreadPriority.Highest);
        public static PriorityScheduler AboveNormal = new PriorityScheduler("DefaultAboveNormal", ThreadPriority.AboveNormal);
        public static PriorityScheduler Normal = new PriorityScheduler("DefaultNormal", ThreadPriority.Normal);
        public static PriorityScheduler BelowNormal = new PriorityScheduler("DefaultBelowNormal", ThreadPriority.BelowNormal);
        public static PriorityScheduler Lowest = new PriorityScheduler("DefaultLowest", ThreadPriority.Lowest);

        /// <summary>
        /// Queue shared by all worker threads; each task is taken by exactly one of them.
        /// </summary>
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private Thread[] _threads;
        private readonly CancellationToken liveToken;

        private readonly ThreadPriority _priority;
        private readonly bool _isSta;
        private readonly int _maximumConcurrencyLevel;
        private readonly string _name;

        private readonly CancellationTokenSource liveCTS;

        public PriorityScheduler(string name, ThreadPriority priority, bool isSTA = false)
        {
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            _name = name;
            _priority = priority;
            _isSta = isSTA;
            // At least one thread, even if ProcessorCount reported zero; an 8-core machine gets
            // eight.
            _maximumConcurrencyLevel = Math.Max(1, Environment.ProcessorCount);
        }

        public PriorityScheduler(string name, ThreadPriority priority, int maximumConcurrencyLevel, bool isSTA = false)
            : this(name, priority, isSTA)
        {
            // Replaces the processor-count default with the given value, used as is.
            _maximumConcurrencyLevel = maximumConcurrencyLevel;
        }

        public override int MaximumConcurrencyLevel { get { return _maximumConcurrencyLevel; } }

        protected override IEnumerable<Task> GetScheduledTasks() { return _tasks; }

        protected override void QueueTask(Task task)
        {
            // After Dispose, queued tasks are dropped silently and never run.
            if (liveToken.IsCancellationRequested)
                return;
                
            _tasks.Add(task);
            // Threads start lazily with the first task, so an unused scheduler, such as an unused
            // static one, creates none.
            if (_threads == null)
            {
                _threads = new Thread[_maximumConcurrencyLevel];
                for (int i = 0; i < _threads.Length; i++)
                {
                    int local = i;
                    _threads[i] = new Thread(() =>
                    {
                        try
                        {
                            // Blocks until tasks arrive; cancelling liveToken makes the
                            // enumeration throw, the empty catch absorbs it, and the thread ends.
                            foreach (var t in _tasks.GetConsumingEnumerable(liveToken))
                                TryExecuteTask(t);
                        }
                        catch
                        {
                        }
                    })
                    {
                        Name = string.Format("{0}: {1}", _name, local),
                        Priority = _priority,
                        IsBackground = true
                    };
                    // The apartment state must be set before Start, hence here.
                    if (_isSta)
                        _threads[i].SetApartmentState(ApartmentState.STA);
                    _threads[i].Start();
                }
            }
        }

        /// <summary>
        /// Returning false keeps tasks off the calling thread, so priority and apartment state
        /// always apply.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) { return false; }

        public void Dispose()
        {
            // Only the first call acts, since the token stays cancelled afterwards.
            if (!liveToken.IsCancellationRequested)
            {
                liveCTS?.TryCancel();
                liveCTS?.Dispose();
                _tasks?.Dispose();
            }
        }
    }
}
