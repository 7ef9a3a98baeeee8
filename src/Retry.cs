/*
 * Reruns an asynchronous action until it succeeds or its attempts run out, backing off
 * exponentially between failures.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PrintServer
{
    public static class Retry
    {

        public static async Task Do(Func<Task> action, Action<Exception> onError = null, ILogger logger = null, int maxWaitTime = 30, int maxAttempts = 3)
        {
            // Adapts the action to the generic loop; this overload defaults to 3 attempts, not 10.
            await Do(async () =>
            {
                await action();
                return (object)null;
            }, onError, logger, maxWaitTime, maxAttempts);
        }

        public static async Task<T> Do<T>(Func<Task<T>> action, Action<Exception> onError = null, ILogger logger = null, int maxWaitTime = 30, int maxAttempts = 10)
        {
            T ret;
            int trials = 0;
            while (true)
            {
                try
                {
                    ret = await action();
                }
                catch (Exception e)
                {
                    // The maxAttempts-th failure is rethrown with its original stack, skipping
                    // onError and the wait; with maxAttempts 1 the first failure is rethrown.
                    if (trials++ == maxAttempts - 1) throw;
                    onError?.Invoke(e);
                    // Waits 2, 4, 8 and 16 seconds after failures one to four, then maxWaitTime
                    // once the cap applies; Thread.Sleep blocks the calling thread meanwhile.
                    var timeout = Math.Min(Math.Pow(2, trials), maxWaitTime);
                    logger?.LogDebug($"Wait for {timeout} seconds after {trials} failed trials");
                    Thread.Sleep(TimeSpan.FromSeconds(timeout));
                    continue;
                }
                break;
            }
            return ret;
        }
    }
}
