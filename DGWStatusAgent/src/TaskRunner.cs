/*
 * Runs actions and functions through a task scheduler built on a limited-concurrency base, with
 * shared pre-canceled tasks returned when the runner can no longer accept work. The constructor
 * links the caller's token into a private source and builds a TaskFactory bound to the runner
 * itself, so Schedule calls end up in QueueTask. Both Schedule and QueueTask check IsOperational,
 * so work arriving after cancellation is not handed to the base queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DGWStatusAgent
{
    /// <summary>
    /// Gives the non-generic canceled task a result type, so it can reuse the generic one.
    /// </summary>
    public struct VoidType { public static readonly VoidType Default;


    }

    public static class CanceledTask
    {
        /// <summary>
        /// Task&lt;VoidType&gt; is a Task, so one canceled instance also serves callers without a
        /// result.
        /// </summary>
        public static readonly Task Default = CanceledTask<VoidType>.Default;
    }

    public static class CanceledTask<TResult>
    {
        public static readonly Task<TResult> Default;
        /// <summary>
        /// Runs once per TResult, so each result type shares one task already in the Canceled
        /// state; awaiting it throws TaskCanceledException.
        /// </summary>
        static CanceledTask()
        {
            var tcs = new TaskCompletionSource<TResult>();
            tcs.SetCanceled();
            Default = tcs.Task;
        }
    }

    public class TaskRunner: LimitedConcurrencyLevelTaskScheduler,
        ITaskRunner
    {
        private bool _isOperational;
        private readonly TaskFactory _taskFactory;
        private readonly CancellationTokenSource _cts;

        
        public TaskRunner(string name, Action<Exception> onExceptionAction = null, CancellationToken ct = default,
            Func<TaskScheduler, TaskFactory> getTaskFactory = null) : base(onExceptionAction, 1)
        {
            Name = name;
            
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            
            // The default factory takes the runner as its scheduler, so StartNew routes tasks into
            // QueueTask below.
            getTaskFactory = getTaskFactory ?? ((scheduler) =>
                new TaskFactory(_cts.Token, TaskCreationOptions.None, TaskContinuationOptions.None, scheduler));
            _taskFactory = getTaskFactory(this);
            
            _isOperational = true;
        }

        public string Name { get; private set; }

        public bool IsOperational
        {
            get
            {
                if (!_isOperational)
                    return false;
                
                return !_cts.Token.IsCancellationRequested;
            }
        }

        public bool IsInExecutionContext
        {
            get
            {
                var currentThreadId = Thread.CurrentThread.ManagedThreadId;
                // Compares against the thread id the base scheduler keeps for the thread
                // processing its items.
                return _currentThreadIdProcessingItems == currentThreadId;
            }
        }

        public Task Schedule(Action action)
        {
            if (!IsOperational)
                return CanceledTask.Default;

            // Passing the token means a queued task that has not started when cancellation arrives
            // ends Canceled instead of running.
            return _taskFactory.StartNew(action, _cts.Token);            
        }

        public Task<TResult> Schedule<TResult>(Func<TResult> function)
        {
            if (!IsOperational)
                return CanceledTask<TResult>.Default;

            return _taskFactory.StartNew(function, _cts.Token);
        }
    
        protected override void QueueTask(Task task)
        {
            // Checked again because the factory can start tasks here even after a Schedule call
            // has passed its own check.
            if (!IsOperational)
                return;
            
            base.QueueTask(task);

        }
    }
}
