using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Databases.Timelines;

/// <summary>
/// Writes entity values as a JSON object and reads them back.
/// </summary>
public class EntityValuesConverter : JsonConverter<EntityValues>
{
    public override void WriteJson(JsonWriter writer, EntityValues value, JsonSerializer serializer)
    {
        writer.WriteStartObject();
        // Properties are written in the order EntityValues enumerates them.
        foreach (var (name, item) in value)
        {
            writer.WritePropertyName(name);
            serializer.Serialize(writer, item);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// JSON null gives null. Integers read back as long, and nested objects and arrays stay JObject
    /// and JArray.
    /// </summary>
    public override EntityValues ReadJson(JsonReader reader, Type objectType, EntityValues existingValue, bool hasExistingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.Null
            ? null
            : new EntityValues(JObject.Load(reader).Properties().Select(p => new KeyValuePair<string, object>(p.Name, p.Value.ToObject<object>())));
}
