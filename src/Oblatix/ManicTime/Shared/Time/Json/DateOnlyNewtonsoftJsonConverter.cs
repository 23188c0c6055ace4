using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Time.Json;

public class DateOnlyNewtonsoftJsonConverter : JsonConverter<DateOnly>
{
    public override void WriteJson(JsonWriter writer, DateOnly value, JsonSerializer serializer)
        => writer.WriteValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public override DateOnly ReadJson(JsonReader reader, Type objectType, DateOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
        => DateOnly.ParseExact((string)reader.Value!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public class TimeOnlyNewtonsoftJsonConverter : JsonConverter<TimeOnly>
{
    public override void WriteJson(JsonWriter writer, TimeOnly value, JsonSerializer serializer)
        => writer.WriteValue(value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

    public override TimeOnly ReadJson(JsonReader reader, Type objectType, TimeOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
        => TimeOnly.Parse((string)reader.Value!, CultureInfo.InvariantCulture);
}
