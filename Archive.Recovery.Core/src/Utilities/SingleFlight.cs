using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// Runs one task per key at a time: callers that ask for a key already running share its task.
    /// The key is freed when the task ends, so a failure is not cached.
    /// </summary>
    public sealed class SingleFlight<TKey, TValue> where TKey : notnull
    {
        private readonly Dictionary<TKey, Task<TValue>> _running = new Dictionary<TKey, Task<TValue>>();

        /// <summary>
        /// Starts <paramref name="factory"/> for the key, or joins the run in progress (then
        /// <paramref name="onContended"/> is called). The cancellation token ends only this
        /// caller's wait, not the shared run.
        /// </summary>
        public Task<TValue> RunAsync(TKey key, Func<Task<TValue>> factory, CancellationToken ct = default, Action? onContended = null)
        {
            Task<TValue> task;
            lock (_running)
            {
                if (_running.TryGetValue(key, out var existing))
                {
                    task = existing;
                    onContended?.Invoke();
                }
                else
                {
                    task = RunAndForget(key, factory);
                    if (!task.IsCompleted)
                        _running[key] = task;
                }
            }
            return task.WaitAsync(ct);
        }

        private async Task<TValue> RunAndForget(TKey key, Func<Task<TValue>> factory)
        {
            try
            {
                return await factory().ConfigureAwait(false);
            }
            finally
            {
                lock (_running)
                    _running.Remove(key);
            }
        }
    }
}
