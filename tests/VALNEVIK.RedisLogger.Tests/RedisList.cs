namespace VALNEVIK.RedisLogger.Tests
{
    using System;
    using System.Linq;
    using System.Threading;

    using StackExchange.Redis;

    using VALNEVIK.RedisLogger.Batched;

    /// <summary>
    /// A Redis list of a test's own, read back over a connection of the tests' own.
    /// </summary>
    internal sealed class RedisList : IDisposable
    {
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("REDIS_CONNECTION") ?? "localhost:6379";

        private static readonly Lazy<ConnectionMultiplexer> Connection =
            new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ConnectionString));

        public string Key { get; } = "redislogger-test:" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Polls the list until it holds at least count messages or the deadline passes, then returns it.
        /// </summary>
        public string[] WaitFor(int count, int milliseconds = 5000)
        {
            var database = Connection.Value.GetDatabase();
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (database.ListLength(this.Key) < count && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }

            return database.ListRange(this.Key).Select(value => (string)value).ToArray();
        }

        public void Dispose()
        {
            Connection.Value.GetDatabase().KeyDelete(this.Key);
        }
    }

    /// <summary>
    /// The tests' own event, derived as every caller derives one.
    /// </summary>
    public class TestEvent : LogEvent
    {
        public TestEvent(string type = null, DateTimeOffset? timestamp = null, string host = null)
            : base(type, timestamp, host)
        { }

        public string Message { get; set; }
    }
}
