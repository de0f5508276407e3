/*
 * Declares the JSON event records, a base event that always carries a type plus subclasses for
 * versions, task progress, alerts and disposal. Json.NET rejects input missing any Required.Always
 * field, while launcherVersion may be absent and then stays null.
 */
using Newtonsoft.Json;

namespace java_launcher_wpf
{
    /// <summary>
    /// Reading and writing of this type go through the named converter instead of Json.NET's
    /// default handling.
    /// </summary>
    [JsonConverter(typeof(BootstrapEventJsonConverter))]
    public class BootstrapEvent
    {
        [JsonProperty(Required = Required.Always)]
        public BootstrapEventType type;
    }

    public class BootstrapVersionEvent : BootstrapEvent
    {
        [JsonProperty(Required = Required.Always)]
        public string bootstrapVersion;
        [JsonProperty(Required = Required.Default)]
        public string launcherVersion;
    }

    public class BootstrapTaskEvent : BootstrapEvent
    {
        [JsonProperty(Required = Required.Always)]
        public string taskName;
        [JsonProperty(Required = Required.Always)]
        public string localizedTaskName;
        [JsonProperty(Required = Required.Always)]
        public double progress;
    }

    public class BootstrapAlertEvent : BootstrapEvent
    {
        [JsonProperty(Required = Required.Always)]
        public BootstrapAlertType alertType;
        [JsonProperty(Required = Required.Always)]
        public string message;
    }

    public class BootstrapDisposeEvent : BootstrapEvent
    {

    }

}
