using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The global client settings, as the desktop clients get them.
/// </summary>
public class ClientSettings
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}

/// <summary>
/// The client settings kept in the app settings: the global part as one JSON text.
/// </summary>
public record ClientSettingsValues(string Global)
{
    public ClientSettings DeserializeGlobal() => Global == null ? null : JsonConvert.DeserializeObject<ClientSettings>(Global);
}

/// <summary>
/// Changes single sections of a settings JSON text and keeps the rest as it is.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string name, object value)
    {
        _values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
