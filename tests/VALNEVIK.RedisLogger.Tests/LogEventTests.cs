/*
 * Checks the JSON that LogEvent.ToJSON writes for a derived event: the property order, the default
 * type, timestamp and host, and that values passed to the constructor replace those defaults.
 */
namespace VALNEVIK.RedisLogger.Tests
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Xunit;

    public class LogEventTests
    {
        /// <summary>
        /// Dates are parsed as DateTimeOffset so the timestamp keeps its offset; the default
        /// DateTime parsing would lose it, and the UTC check below could not be made.
        /// </summary>
        private static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(
                json,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset });
        }

        [Fact]
        public void ToJsonPutsTypeTimestampAndHostFirst()
        {
            var before = DateTimeOffset.UtcNow;
            var json = Parse(new TestEvent { Message = "hi" }.ToJSON());

            // The three base properties must come before the derived Message property.
            Assert.Equal(new[] { "type", "@timestamp", "host", "Message" }, json.Properties().Select(p => p.Name));
            Assert.Equal("LogEvent", (string)json["type"]);
            Assert.Equal(Environment.MachineName, (string)json["host"]);
            Assert.Equal("hi", (string)json["Message"]);
            var timestamp = json["@timestamp"].Value<DateTimeOffset>();
            // A default timestamp must be in UTC and must fall between the moment before the call
            // and now.
            Assert.Equal(TimeSpan.Zero, timestamp.Offset);
            Assert.InRange(timestamp, before, DateTimeOffset.UtcNow);

            var given = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
            json = Parse(new TestEvent("Custom", given, "some-host").ToJSON());

            Assert.Equal("Custom", (string)json["type"]);
            // DateTimeOffset equality compares instants, so this holds for the same moment written
            // at any offset.
            Assert.Equal(given, json["@timestamp"].Value<DateTimeOffset>());
            Assert.Equal("some-host", (string)json["host"]);
        }
    }
}
