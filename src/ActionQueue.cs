using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;

namespace CyvaVio
{
    /// <summary>
    /// Actions to run on the main thread. Program's main loop waits on WaitForAction and then runs
    /// ExecuteQueuedActions.
    /// </summary>
    public sealed class ActionQueue
    {
        private readonly object _lock = new object();
        private readonly Queue<Action> _actions = new Queue<Action>();
        private TaskCompletionSource _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Enqueue(Action action)
        {
            lock (_lock)
            {
                _actions.Enqueue(action);
                _signal.TrySetResult();
            }
        }

        /// <summary>
        /// Completes when an action is queued, at once when one waits already.
        /// </summary>
        public Task WaitForAction()
        {
            lock (_lock)
            {
                if (_actions.Count > 0)
                {
                    return Task.CompletedTask;
                }

                if (_signal.Task.IsCompleted)
                {
                    _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                return _signal.Task;
            }
        }

        /// <summary>
        /// Runs and removes every queued action on the calling thread. An action that throws is
        /// logged and the rest still run.
        /// </summary>
        public static void ExecuteQueuedActions(ActionQueue queue, ILogger logger)
        {
            while (queue.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    logger.ErrorException("Error running queued action", ex);
                }
            }
        }

        private bool TryDequeue(out Action action)
        {
            lock (_lock)
            {
                return _actions.TryDequeue(out action);
            }
        }
    }
}
