/*
 * Turns one JSON object from the bootstrap into the matching BootstrapEvent subclass. ReadJson
 * loads the whole object, reads its "type" with the same serializer and creates an empty event of
 * that kind. The serializer then fills the event's fields from a fresh reader over the loaded
 * object. Writing events back to JSON is not supported.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace java_launcher_wpf
{
    public enum BootstrapEventType
    {
        VERSION,
        TASK,
        ALERT,
        DISPOSE
    }

    public enum BootstrapAlertType
    {
        ERROR,
        WARNING,
        MESSAGE
    }

    /// <summary>
    /// Reads one bootstrap event: picks the BootstrapEvent subclass by its type and fills it, so that a
    /// missing Required.Always field or an unknown type throws.
    /// </summary>
    public class BootstrapEventJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(BootstrapEvent).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loading the object first lets "type" be read wherever it sits among the keys, and
            // lets the same object be read a second time by Populate below.
            var json = JObject.Load(reader);
            // An object with no "type" key gives null here and throws, so the switch only ever
            // sees a parsed enum value.
            var type = json["type"]?.ToObject<BootstrapEventType>(serializer)
                ?? throw new JsonSerializationException("bootstrap event without type");

            BootstrapEvent ev;
            switch (type)
            {
                case BootstrapEventType.VERSION: ev = new BootstrapVersionEvent(); break;
                case BootstrapEventType.TASK: ev = new BootstrapTaskEvent(); break;
                case BootstrapEventType.ALERT: ev = new BootstrapAlertEvent(); break;
                case BootstrapEventType.DISPOSE: ev = new BootstrapDisposeEvent(); break;
                default: throw new JsonSerializationException("unknown bootstrap event type: " + type);
            }

            // Populate fills the instance already chosen instead of creating one, so ReadJson is
            // not entered again for the same object. The subclass's own field rules are applied in
            // this step.
            serializer.Populate(json.CreateReader(), ev);
            return ev;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
