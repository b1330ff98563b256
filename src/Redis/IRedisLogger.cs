using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using VALNEVIK.RedisLogger.Utilities;

using StackExchange.Redis;

namespace VALNEVIK.RedisLogger.Redis
{
    public interface IRedisLogger : IDisposable
    {
        void Log(IEnumerable<string> messages);
        void Log(string message);

        bool IsEnabled { get; }
    }

    public class RedisLogger : IRedisLogger
    {
        private ConnectionMultiplexer _redisConnectionMultiplexer = null;

        internal string ConnectionString { get; private set; }
        internal string Key { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// RedisLogger.
        /// </summary>
        /// <param name="connectionString">Redis connection string (e.g. localhost:6379)</param>
        /// <param name="listId">Redis key for the LIST data structure.</param>
        /// <param name="disable">Disable the RedisLogger.</param>
        /// <param name="connectionRetries">The number of retries for a connection to Redis.</param>
        /// <param name="connectionRetryInterval">The period in Milliseconds the RedisLogger will pause before retrying a connection to Redis.</param>
        public RedisLogger(string connectionString, string listId, bool disable = false, int connectionRetries = 10, int connectionRetryInterval = 10)
        {
            // A blank connection string or key leaves IsEnabled false and no connection is made;
            // every Log call then returns immediately.
            if (String.IsNullOrWhiteSpace(connectionString) || String.IsNullOrWhiteSpace(listId))
            {
                Trace.TraceWarning("RedisLogger: Invalid configuration settings.  Disabling the RedisLogger.");
                return;
            }

            if (disable)
            {
                Trace.TraceWarning("RedisLogger: disable=true.  Disabling the RedisLogger.");
                return;
            }

            // Only assigned after validation, so a disabled logger has a null ConnectionString and
            // Key.
            ConnectionString = connectionString;
            Key = listId;

            var retryAction = new RedisLoggerRetryAction(
                TimeSpan.FromMilliseconds(connectionRetryInterval),
                connectionRetries
            );

            try
            {
                // If the retry action fails to connect to Redis after N retries,
                // it will throw an exception which will be caught below.
                this._redisConnectionMultiplexer =
                    retryAction.Execute(() => ConnectionMultiplexer.Connect(ConnectionString));

                // Only set after a successful connect; a failed connect leaves the logger disabled
                // for its lifetime, with no later reconnect.
                this.IsEnabled = true;

                Trace.TraceInformation("RedisLogger connection to Redis succeeded.");
            }
            catch (Exception e)
            {
                Trace.TraceWarning("RedisLogger: Failed to open connection to Redis.\n{0}", e);
            }
        }

        /// <summary>
        /// Log a collection of log messages individually to Redis.
        /// </summary>
        /// <param name="messages"></param>
        public void Log(IEnumerable<string> messages)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                // The whole enumerable is materialized so all messages go out in one RPUSH
                // command.
                var redisValueArray = messages.Select(e => (RedisValue)e).ToArray();
                var database = this._redisConnectionMultiplexer.GetDatabase();
                // Send individual messages in 1 batch.
                database.ListRightPush(Key, redisValueArray, flags: CommandFlags.FireAndForget);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Failed to RPUSH to Redis (Key: {0}).\n{1}", Key, e);
            }
        }

        /// <summary>
        /// Log a single message to Redis.
        /// </summary>
        /// <param name="message"></param>
        public void Log(string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                var database = this._redisConnectionMultiplexer.GetDatabase();
                database.ListRightPush(Key, message, when: When.Always, flags: CommandFlags.FireAndForget);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Failed to RPUSH to Redis (Key: {0}).\n{1}", Key, e);
            }
        }

        //
        // IDisposable
        //
        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // Setting the field to null makes a second Dispose call a no-op.
            if (disposing && this._redisConnectionMultiplexer != null)
            {
                this._redisConnectionMultiplexer.Dispose();
                this._redisConnectionMultiplexer = null;
            }
        }

    }
    #region Custom retry action for RedisLogger
    internal class RedisLoggerRetryAction : RetryActionBase
    {
        public RedisLoggerRetryAction(TimeSpan actionRetryInterval, int actionRetryCount)
            : base(actionRetryCount, (int)actionRetryInterval.TotalMilliseconds)
        { }

        protected override bool IsOkayToRetry(int tries, Exception ex)
        {
            // With connectionRetries of 10 the action is tried at most 10 times in all, counting
            // the first attempt.
            return tries < this.ActionRetryCount;
        }
    }
    #endregion
}
