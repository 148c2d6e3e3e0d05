/*
 * Keeps queued tasks in a linked list guarded by a lock on that list. QueueTask starts a pool
 * worker only while fewer than the maximum are running, and each worker takes tasks from the head
 * until the list is empty, then counts itself out. Faults from tasks it runs go to the callback
 * given at construction, unwrapped from the AggregateException where possible. Inline execution is
 * allowed only on the thread recorded as draining, which keeps a serial scheduler from running a
 * task on some other thread out of turn.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DGWStatusAgent
{
    /// <summary>
    /// Runs queued tasks in FIFO order on pool threads, never more than maxDegreeOfParallelism at
    /// once. With 1 the queue is serial, so the code that runs on it needs no locks.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly Action<Exception> _onExceptionAction;
        private readonly int _maxDegreeOfParallelism;
        private int _runningWorkers;

        /// <summary>
        /// Managed thread id of the thread draining the queue, 0 while none is.
        /// </summary>
        protected int _currentThreadIdProcessingItems;

        public LimitedConcurrencyLevelTaskScheduler(Action<Exception> onExceptionAction, int maxDegreeOfParallelism)
        {
            _onExceptionAction = onExceptionAction;
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return _maxDegreeOfParallelism; }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // _runningWorkers changes only under this lock, here and in DrainQueue, so it
                // cannot pass the maximum. Example: with a maximum of 1, three tasks queued back
                // to back start one worker, and the other two wait in the list for it.
                if (_runningWorkers < _maxDegreeOfParallelism)
                {
                    _runningWorkers++;
                    // UnsafeQueueUserWorkItem does not capture the caller's ExecutionContext for
                    // the worker.
                    ThreadPool.UnsafeQueueUserWorkItem(_ => DrainQueue(), null);
                }
            }
        }

        private void DrainQueue()
        {
            _currentThreadIdProcessingItems = Thread.CurrentThread.ManagedThreadId;
            while (true)
            {
                Task task;
                lock (_tasks)
                {
                    // The emptiness check and the decrement share one lock. A QueueTask that
                    // arrives right after therefore sees the freed slot and starts a new worker,
                    // so no queued task is left without one.
                    if (_tasks.Count == 0)
                    {
                        _currentThreadIdProcessingItems = 0;
                        _runningWorkers--;
                        return;
                    }
                    task = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }
                // Runs outside the lock, so QueueTask and other workers are not held up while a
                // task runs.
                Execute(task);
            }
        }

        private bool Execute(Task task)
        {
            bool executed = TryExecuteTask(task);
            if (task.IsFaulted && _onExceptionAction != null)
            {
                // task.Exception is an AggregateException. Its InnerException is the first inner
                // exception, and the whole aggregate is passed only when that is null.
                _onExceptionAction(task.Exception.InnerException ?? task.Exception);
            }
            return executed;
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (_currentThreadIdProcessingItems != Thread.CurrentThread.ManagedThreadId)
                return false;
            // A task that was queued runs inline only if it can still be taken out of the list, so
            // it cannot also be run by a worker.
            if (taskWasPreviouslyQueued && !TryDequeue(task))
                return false;
            return Execute(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_tasks)
            {
                return _tasks.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                // The copy is made under the lock, so the caller enumerates a snapshot while
                // workers keep changing the list.
                return new List<Task>(_tasks);
            }
        }
    }
}
