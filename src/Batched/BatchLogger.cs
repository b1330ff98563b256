using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using VALNEVIK.RedisLogger.Redis;

namespace VALNEVIK.RedisLogger.Batched
{
    public interface IBatchLogger : IDisposable
    {
        void Log(LogEvent logEvent);
        bool IsEnabled { get; }
    }

    public class BatchLogger : IBatchLogger
    {
        private readonly int _batchSize;
        private readonly int _batchPeriod;

        private readonly IRedisLogger _redisLogger;

        private readonly ConcurrentQueue<LogEvent> _eventQueue;

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Task _queueProcessorTask;

        public bool IsEnabled { get; private set; }
        /// <summary>
        /// BatchLogger.
        /// </summary>
        /// <param name="redisLogger"></param>
        /// <param name="messageQueueBatchSize"></param>
        /// The maximum number of messages to retrieve from the queue on each iteration.  This constrains memory usage and the message payload 
        /// that the BatchLogger will attempt to send to Redis each batch period.
        /// <param name="batchPeriodMilliseconds"></param>
        /// The number of milliseconds that the BatchLogger will wait between checking the message queue and sending batches of messages to Redis.
        public BatchLogger(IRedisLogger redisLogger, int messageQueueBatchSize = 100, int batchPeriodMilliseconds = 50)
        {
            // Validate if IRedisLogger is null.
            if (redisLogger == null)
            {
                throw new ArgumentNullException(
                    "redisLogger",
                    "You must provide an implementation of IRedisLogger.");
            }

            // Values are stored without range checks; a zero or negative batch size yields an
            // empty batch every iteration, so the queue is never drained.
            _batchPeriod = batchPeriodMilliseconds;
            _batchSize = messageQueueBatchSize;

            _redisLogger = redisLogger;

            // Validate if IRedisLogger is disabled.
            if (!_redisLogger.IsEnabled)
            {
                Trace.TraceWarning("IRedisLogger is disabled. Disabling the BatchLogger.");
                // Returning here leaves the queue and task null, and IsEnabled stays false, so Log
                // is a no-op and Close skips the task.
                return;
            }

            try
            {
                // Set up the log queue.
                this._eventQueue = new ConcurrentQueue<LogEvent>();

                // Routine to process the log queue.
                // 1. Cancellation token for long-running queue processing task.
                this._cancellationTokenSource = new CancellationTokenSource();
                // The same token is passed to the task and captured by the loop so one Cancel
                // stops scheduling, and processing once the queue is drained.
                var ct = _cancellationTokenSource.Token;

                // 2. Define the task that will process the queue.
                this._queueProcessorTask = Task.Factory.StartNew(
                    () => ProcessQueue(ct),
                    ct,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

            }
            catch (Exception e)
            {
                Trace.TraceWarning("Failed to initialize VALNEVIK.RedisLogger.Batched.BatchLogger. Disabling the BatchLogger.\n{0}", e);
                return;
            }

            Trace.TraceInformation("BatchLogger enabled.");
            // Set last, so Log only enqueues once the queue exists and the processor task has
            // started.
            this.IsEnabled = true;
        }

        /// <summary>
        ///  Basic batch processing for queued entries.
        /// </summary>
        /// <param name="ct">
        /// CancellationToken
        /// </param>
        private void ProcessQueue(CancellationToken ct)
        {
            // After cancellation the loop goes on until the queue is drained, unless a batch
            // size below one would never drain it.
            while (!ct.IsCancellationRequested || (!this._eventQueue.IsEmpty && this._batchSize > 0))
            {
                // The inner loop polls every batch period while the queue is empty; cancellation
                // is only noticed between sleeps, so shutdown can lag by up to one batch period.
                while (this._eventQueue.IsEmpty && !ct.IsCancellationRequested)
                {
                    // Don't busy-wait when the queue is empty, you'll be using too much CPU.
                    Thread.Sleep(this._batchPeriod);
                }

                try
                {
                    // Gather a batch on a background task and send it to Redis, then wait for it to complete
                    // before looping for the next batch.
                    var resultTask = Task
                                        .Factory
                                        .StartNew(() =>
                                            {
                                                // Each iteration gather elements for at most one batch.
                                                var batch = new List<string>(this._batchSize);

                                                LogEvent logEvent;
                                                // The count check comes first so that no event is
                                                // dequeued once the batch is full; an event dequeued
                                                // and then dropped would be lost.
                                                while (batch.Count < this._batchSize && _eventQueue.TryDequeue(out logEvent))
                                                {
                                                    // Null entries are skipped rather than serialized,
                                                    // so a batch may hold fewer than the batch size even
                                                    // when more events were dequeued.
                                                    if (logEvent != null)
                                                    {
                                                        batch.Add(logEvent.ToJSON());
                                                    }
                                                }

                                                return batch;
                                            })
                                        .ContinueWith(t =>
                                            {
                                                var batch = t.Result;
                                                // An all-null dequeue yields an empty batch, and
                                                // nothing is pushed to Redis for it.
                                                if (batch.Any())
                                                {
                                                    _redisLogger.Log(batch);
                                                }

                                            });
                    
                    // Wait for the task to complete and loop for the next batch.
                    resultTask.Wait();

                }
                catch (AggregateException e)
                {
                    // The wait takes no token, so a dequeued batch is always sent before the loop
                    // checks for cancellation.
                    Trace.TraceWarning("Error in ProcessQueue().\n{0}", e);
                }
            }
            
            // Reached when the outer loop exits on cancellation with the queue drained, so the task
            // always ends in the cancelled state on a normal shutdown.
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Log a message to Redis
        /// </summary>
        /// <param name="logEvent">
        /// The LogEvent to log.
        /// </param>
        public void Log(LogEvent logEvent)
        {
            // After Close sets IsEnabled false, new events are silently dropped rather than
            // queued.
            if (!this.IsEnabled)
            {
                return;
            }

            if (logEvent != null)
            {
                // Events still queued when the logger is disposed are sent before it closes.
                this._eventQueue.Enqueue(logEvent);
            }
        }

        //
        // IDisposable
        //
        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Cancel the task processing the queue.
                this.Close();

                // The instance of the RedisLogger is IDisposable - make sure it is disposed too.
                if (_redisLogger != null)
                {
                    _redisLogger.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancel our queue processing task.
        /// </summary>
        private void Close()
        {
            // We're definitely closed.
            this.IsEnabled = false;

            // Null when the constructor returned early, in which case there is nothing to cancel.
            if (this._queueProcessorTask != null)
            {
                try
                {
                    // Stop the queue processing task.
                    _cancellationTokenSource.Cancel();
                    // Clean up after the queue processing task.
                    _queueProcessorTask.Wait(new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 5));
                    // Task.Dispose throws InvalidOperationException if the task has not finished
                    // within the five-second wait; only AggregateException is caught here.
                    _queueProcessorTask.Dispose();
                }
                catch (AggregateException e)
                {
                    Trace.TraceInformation("Error closing BatchLogger:\n{0}", e);
                }
            }
        }
    }
}
