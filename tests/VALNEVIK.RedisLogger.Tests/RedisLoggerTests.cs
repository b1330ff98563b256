/*
 * Runs RedisLogger against a real Redis server found through RedisList.ConnectionString, pushing
 * to a list key of each test's own and reading it back. The theory covers four ways a logger ends
 * up disabled: a blank connection string, a blank key, the disable flag, and a port with no
 * listener. Each must report IsEnabled as false and push nothing.
 */
namespace VALNEVIK.RedisLogger.Tests
{
    using System.Net;
    using System.Net.Sockets;

    using Xunit;

    using VALNEVIK.RedisLogger.Redis;

    public class RedisLoggerTests
    {
        [Fact]
        public void LogPushesOneMessageOntoTheList()
        {
            using (var list = new RedisList())
            using (var logger = new RedisLogger(RedisList.ConnectionString, list.Key))
            {
                Assert.True(logger.IsEnabled);
                logger.Log("hello");

                Assert.Equal(new[] { "hello" }, list.WaitFor(1));
            }
        }

        [Fact]
        public void LogManyPushesTheMessagesInOrder()
        {
            using (var list = new RedisList())
            using (var logger = new RedisLogger(RedisList.ConnectionString, list.Key))
            {
                logger.Log(new[] { "one", "two", "three" });

                Assert.Equal(new[] { "one", "two", "three" }, list.WaitFor(3));
            }
        }

        [Theory]
        [InlineData(" ", false, false)]
        [InlineData("redis", true, false)]
        [InlineData("redis", false, true)]
        [InlineData("nothing listens", false, false)]
        public void DisabledLoggerPushesNothing(string server, bool blankKey, bool disable)
        {
            // Maps the case name to a connection string: the real server, a free local port, or
            // the value itself, here the blank string.
            var connectionString = server == "redis" ? RedisList.ConnectionString
                : server == "nothing listens" ? "localhost:" + FreePort()
                : server;

            using (var list = new RedisList())
            using (var logger = new RedisLogger(connectionString, blankKey ? " " : list.Key, disable, connectionRetries: 2))
            {
                Assert.False(logger.IsEnabled);
                logger.Log("dropped");
                logger.Log(new[] { "dropped" });

                // Waits up to 300 ms for an entry that must not appear.
                Assert.Empty(list.WaitFor(1, 300));
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick a free port, which is then released, so
        /// a connection there finds nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
