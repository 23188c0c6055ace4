using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Json;

public static class JsonSettings
{
    public static JsonSerializerSettings Default { get; } = new() { NullValueHandling = NullValueHandling.Ignore };
}
