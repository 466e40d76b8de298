using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AlneVia.Utilities
{
    /// <summary>
    /// Retries operations that fail for a passing reason, such as a dropped connection
    /// </summary>
    public static class RetryHelper
    {
        /// <summary>
        /// Runs the operation, retrying it up to maxRetries times while isTransient accepts its
        /// exception; the wait starts at initialDelayMs and doubles up to maxDelayMs.
        /// </summary>
        public static async Task<T> ExecuteWithRetryAsync<T>(
            Func<Task<T>> operation,
            int maxRetries,
            int initialDelayMs,
            int maxDelayMs,
            Func<Exception, bool> isTransient,
            ILogger logger,
            CancellationToken cancellationToken = default)
        {
            int delayMs = initialDelayMs;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await operation();
                }
                catch (Exception ex) when (attempt < maxRetries && !cancellationToken.IsCancellationRequested && isTransient(ex))
                {
                    logger?.LogWarning(ex, "Attempt {Attempt} failed, retrying in {Delay} ms", attempt + 1, delayMs);
                    await Task.Delay(delayMs, cancellationToken);
                    delayMs = Math.Min(delayMs * 2, maxDelayMs);
                }
            }
        }

        /// <summary>
        /// Runs the operation with the same retry rules, for an operation without a result
        /// </summary>
        public static Task ExecuteWithRetryAsync(
            Func<Task> operation,
            int maxRetries,
            int initialDelayMs,
            int maxDelayMs,
            Func<Exception, bool> isTransient,
            ILogger logger,
            CancellationToken cancellationToken = default)
        {
            return ExecuteWithRetryAsync(async () => { await operation(); return true; },
                maxRetries, initialDelayMs, maxDelayMs, isTransient, logger, cancellationToken);
        }

        /// <summary>
        /// Network failures and timeouts are transient; a cancellation is not
        /// </summary>
        public static bool IsTransientException(Exception ex)
        {
            return ex is WebException || ex is HttpRequestException || ex is TimeoutException || ex is IOException;
        }
    }
}
