using System;
using System.Threading.Tasks;

namespace DGWStatusAgent
{
    /// <summary>
    /// Runs work on a single runner thread, so callers can serialize access without locks.
    /// </summary>
    public interface ITaskRunner
    {
        string Name { get; }
        bool IsOperational { get; }

        /// <summary>
        /// The returned task completes when the action has run; execution may be delayed.
        /// </summary>
        Task Schedule(Action action);

        /// <summary>
        /// Schedule a function to run on the runner thread, waiting for the function to complete and return the function's return value
        /// Execution of the function may be delayed!
        /// </summary>
        /// <typeparam name="TResult">The type of the value returned from the function</typeparam>
        /// <param name="function">The function to run, returning a value</param>
        Task<TResult> Schedule<TResult>(Func<TResult> function);

        /// <summary>
        /// True when called from the runner thread itself; scheduling and waiting from there could
        /// block forever.
        /// </summary>
        bool IsInExecutionContext { get; }
    }
}
