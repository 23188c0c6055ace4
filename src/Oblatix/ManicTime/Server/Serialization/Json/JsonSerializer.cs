using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Serialization.Json;

public static class JsonSerializer
{
    private static readonly JsonSerializerSettings Settings = new() { NullValueHandling = NullValueHandling.Ignore };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
}
