/*
 * Defines a base log event that Newtonsoft.Json serializes to one JSON string, with the
 * constructor filling in defaults for any omitted type, timestamp or host.
 */
using System;

using Newtonsoft.Json;

namespace VALNEVIK.RedisLogger.Batched
{
    public abstract class LogEvent
    {
        protected LogEvent(string type = null, DateTimeOffset? timestamp = null, string host = null)
        {
            TimeStamp = timestamp ?? DateTimeOffset.UtcNow;
            Host = host ?? MachineName.Value;
            Type = type ?? "LogEvent";
        }

        [JsonProperty(Order = -5, PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(Order = -4, PropertyName = "@timestamp")]
        public DateTimeOffset TimeStamp { get; set; }

        [JsonProperty(Order = -3, PropertyName = "host")]
        public string Host { get; set; }

        public virtual string ToJSON()
        {
            // Serializes the runtime object, so subclass properties are included.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// The machine name is read on first use and then shared by every event.
        /// </summary>
        [JsonIgnore]
        protected static Lazy<string> MachineName =
            new Lazy<string>(() => Environment.MachineName);
    }
}
