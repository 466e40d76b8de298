/*
 * Checks RetryHelper.ExecuteWithRetryAsync, which repeats an operation only while the classifier
 * passed in calls its exception transient. The operation is rethrown once the retries run out, or
 * when a retry is not possible. The classifier IsTransientException is tested on its own as well.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlneVia.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class RetryHelperTests
    {
        private static Task<int> Run(Func<Task<int>> operation, CancellationToken cancellationToken = default) =>
            RetryHelper.ExecuteWithRetryAsync(operation, 3, 1, 4, RetryHelper.IsTransientException, NullLogger.Instance, cancellationToken);

        [Fact]
        public async Task TransientFailures_AreRetried_UntilTheOperationSucceeds()
        {
            int attempts = 0;
            // The operation throws a transient WebException on attempts 1 and 2 and then returns
            // the attempt number, so 3 shows two retries.
            int result = await Run(() => ++attempts < 3 ? throw new WebException("dropped") : Task.FromResult(attempts));

            Assert.Equal(3, result);
        }

        [Fact]
        public async Task OtherFailures_PassAtOnce_AndExhaustedRetriesRethrow()
        {
            int attempts = 0;
            // A non-transient exception passes through after a single attempt.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Run(() => { attempts++; throw new InvalidOperationException(); }));
            Assert.Equal(1, attempts);

            attempts = 0;
            // A count of 2 means one attempt plus two retries; after the third TimeoutException
            // the original exception is rethrown, not wrapped.
            await Assert.ThrowsAsync<TimeoutException>(() => RetryHelper.ExecuteWithRetryAsync(
                () => { attempts++; throw new TimeoutException(); },
                2, 1, 4, RetryHelper.IsTransientException, NullLogger.Instance));
            Assert.Equal(3, attempts);

            attempts = 0;
            using (var cancelled = new CancellationTokenSource())
            {
                // With the token already cancelled, the operation still runs once, and its
                // transient IOException is rethrown instead of retried or turned into a
                // cancellation exception.
                cancelled.Cancel();
                await Assert.ThrowsAsync<IOException>(() => Run(() => { attempts++; throw new IOException(); }, cancelled.Token));
            }
            Assert.Equal(1, attempts);
        }

        [Fact]
        public void NetworkFailuresAndTimeouts_AreTransient_CancellationIsNot()
        {
            Assert.True(RetryHelper.IsTransientException(new WebException()));
            Assert.True(RetryHelper.IsTransientException(new HttpRequestException()));
            Assert.True(RetryHelper.IsTransientException(new TimeoutException()));
            Assert.True(RetryHelper.IsTransientException(new IOException()));
            // Cancellations are not transient, so a cancelled operation is never repeated;
            // TaskCanceledException derives from OperationCanceledException.
            Assert.False(RetryHelper.IsTransientException(new OperationCanceledException()));
            Assert.False(RetryHelper.IsTransientException(new TaskCanceledException()));
            Assert.False(RetryHelper.IsTransientException(new ArgumentException()));
        }
    }
}
