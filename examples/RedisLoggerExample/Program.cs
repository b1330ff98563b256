using System;
using System.Diagnostics;
using System.Linq;

using VALNEVIK.RedisLogger.Batched;
using VALNEVIK.RedisLogger.Redis;

namespace RedisLoggerExample
{
    /// <summary>
    /// The example's own event: a caller derives one from LogEvent and adds its properties.
    /// </summary>
    public class ExampleEvent : LogEvent
    {
        public string Message { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: RedisLoggerExample [connection string] [list key] [message ...]
        /// </summary>
        public static void Main(string[] args)
        {
            // Show the library's Trace messages.
            Trace.Listeners.Add(new ConsoleTraceListener());

            var connectionString = args.Length > 0 ? args[0] : "localhost:6379";
            var listId = args.Length > 1 ? args[1] : "example-log";
            var messages = args.Length > 2 ? args.Skip(2).ToArray() : new[] { "Hello", "from", "RedisLoggerExample" };

            var redisLogger = new RedisLogger(connectionString, listId, connectionRetries: 3);

            // One message pushed directly; the BatchLogger below pushes its batches in one command each.
            redisLogger.Log(new ExampleEvent { Message = "RedisLoggerExample started" }.ToJSON());

            using (var batchLogger = new BatchLogger(redisLogger))
            {
                foreach (var message in messages)
                {
                    batchLogger.Log(new ExampleEvent { Message = message });
                }

                Console.WriteLine("Logged {0} event(s) to the Redis list '{1}'.", batchLogger.IsEnabled ? messages.Length + 1 : 0, listId);
            }
        }
    }
}
