/*
 * Checks BatchLogger from the outside. Events given to it must arrive as their ToJSON strings, in
 * the order they were logged, either in a Redis list of the test's own (read back through
 * RedisList.WaitFor) or in a recording IRedisLogger that keeps each batch it is handed. Results
 * are read by polling up to a deadline, since Log can return before its batch is sent. The Dispose
 * test relies on order: queued events must be sent before Dispose returns, and after that both
 * loggers drop what they are given.
 */
namespace VALNEVIK.RedisLogger.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Xunit;

    using VALNEVIK.RedisLogger.Batched;
    using VALNEVIK.RedisLogger.Redis;

    public class BatchLoggerTests
    {
        [Fact]
        public void QueuedEventsReachTheListAsJson()
        {
            using (var list = new RedisList())
            using (var batchLogger = new BatchLogger(new RedisLogger(RedisList.ConnectionString, list.Key), messageQueueBatchSize: 2))
            {
                var events = Enumerable.Range(1, 5).Select(i => new TestEvent { Message = "event " + i }).ToList();
                // A null event is logged first. The assertion expects exactly the five JSON
                // strings, so any entry pushed for null would make the list fail to match.
                batchLogger.Log(null);
                events.ForEach(batchLogger.Log);

                // WaitFor polls until at least five entries exist or 5 s pass, then returns the
                // whole list, so an extra entry also fails the equality.
                Assert.Equal(events.Select(e => e.ToJSON()), list.WaitFor(5));
            }
        }

        [Fact]
        public void BatchesHoldAtMostTheBatchSize()
        {
            var redisLogger = new RecordingRedisLogger();
            // With a batch size of 2, five events must be handed on as at least three batches, for
            // example 2, 2 and 1.
            using (var batchLogger = new BatchLogger(redisLogger, messageQueueBatchSize: 2, batchPeriodMilliseconds: 200))
            {
                var events = Enumerable.Range(1, 5).Select(i => new TestEvent { Message = "event " + i }).ToList();
                events.ForEach(batchLogger.Log);

                var deadline = DateTime.UtcNow.AddSeconds(5);
                // Sums the recorded batch sizes until all five messages have arrived or five
                // seconds pass. On timeout the assertions below fail rather than hang.
                while (redisLogger.Batches.Sum(batch => batch.Count) < 5 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(20);
                }

                // Every batch, including a final partial one, must hold one or two messages, so an
                // empty batch fails too.
                Assert.All(redisLogger.Batches, batch => Assert.InRange(batch.Count, 1, 2));
                Assert.Equal(events.Select(e => e.ToJSON()), redisLogger.Batches.SelectMany(batch => batch));
            }
        }

        [Fact]
        public void DisposeStopsTheQueueAndDisposesTheRedisLogger()
        {
            using (var list = new RedisList())
            {
                var redisLogger = new RedisLogger(RedisList.ConnectionString, list.Key);
                var batchLogger = new BatchLogger(redisLogger, messageQueueBatchSize: 2, batchPeriodMilliseconds: 200);
                Assert.True(batchLogger.IsEnabled);
                var queued = Enumerable.Range(1, 3).Select(i => new TestEvent { Message = "queued " + i }).ToList();
                queued.ForEach(batchLogger.Log);

                // Events still queued are sent before Dispose returns.
                batchLogger.Dispose();
                // A wait of 0 ms reads the list once without polling, so all three events must
                // already be there when Dispose returns.
                Assert.Equal(queued.Select(e => e.ToJSON()), list.WaitFor(3, 0));
                Assert.False(batchLogger.IsEnabled);
                batchLogger.Log(new TestEvent { Message = "after Dispose" });
                // The RedisLogger's connection is gone, so it pushes nothing either.
                redisLogger.Log("after Dispose");

                // Waits up to 500 ms for a fourth entry that must never come.
                Assert.Equal(3, list.WaitFor(4, 500).Length);
            }

            // A blank list key gives a BatchLogger that is disabled from the start.
            Assert.False(new BatchLogger(new RedisLogger(RedisList.ConnectionString, " ")).IsEnabled);
            Assert.Throws<ArgumentNullException>(() => new BatchLogger(null));
        }

        /// <summary>
        /// Keeps each batch the BatchLogger hands on, so the batch size can be seen.
        /// </summary>
        private class RecordingRedisLogger : IRedisLogger
        {
            /// <summary>
            /// A ConcurrentQueue, so the test thread can sum Batches while Log adds to it.
            /// </summary>
            public ConcurrentQueue<List<string>> Batches { get; } = new ConcurrentQueue<List<string>>();

            public bool IsEnabled => true;

            public void Log(IEnumerable<string> messages)
            {
                // ToList copies the sequence, so the recorded batch holds exactly what was handed
                // on at that call.
                this.Batches.Enqueue(messages.ToList());
            }

            public void Log(string message)
            {
                // A single message is recorded as a batch of one.
                this.Log(new[] { message });
            }

            public void Dispose()
            { }
        }
    }
}
