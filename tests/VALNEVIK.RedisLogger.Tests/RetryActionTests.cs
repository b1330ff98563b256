/*
 * Checks RedisLoggerRetryAction.Execute, built with a base pause and a try count. It runs the
 * function, calls the recovery action between failed tries, and returns the first successful
 * result. After the last failed try it rethrows that try's exception object itself.
 */
namespace VALNEVIK.RedisLogger.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using Xunit;

    using VALNEVIK.RedisLogger.Redis;

    public class RetryActionTests
    {
        [Fact]
        public void RetriesWithRecoveryBetweenTriesUntilSuccess()
        {
            var tries = 0;
            var calls = new List<string>();
            // A 1 ms pause keeps the test quick, and 5 tries leave room for the 3 needed.
            var retryAction = new RedisLoggerRetryAction(TimeSpan.FromMilliseconds(1), 5);

            var result = retryAction.Execute(
                () =>
                {
                    calls.Add("try");
                    if (++tries < 3)
                    {
                        throw new InvalidOperationException();
                    }
                    return 42;
                },
                () => calls.Add("recover"));

            Assert.Equal(42, result);
            // Two failures, then a success: recovery runs after each failure, but not before the
            // first try or after the success.
            Assert.Equal(new[] { "try", "recover", "try", "recover", "try" }, calls);
        }

        [Fact]
        public void RethrowsTheLastExceptionAfterRetryCountTriesWithGrowingPauses()
        {
            var tries = 0;
            Exception last = null;
            var retryAction = new RedisLoggerRetryAction(TimeSpan.FromMilliseconds(30), 3);
            var stopwatch = Stopwatch.StartNew();

            var thrown = Assert.Throws<InvalidOperationException>(() => retryAction.Execute<int>(() =>
                {
                    tries++;
                    throw last = new InvalidOperationException();
                }));

            Assert.Same(last, thrown);
            // Three tries with a count of 3 means the count includes the first try.
            Assert.Equal(3, tries);
            // Pauses of 1 x 30 ms and 2 x 30 ms lie between the three tries.
            Assert.True(stopwatch.ElapsedMilliseconds >= 90);
            // A null function is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => retryAction.Execute((Func<int>)null));
        }
    }
}
