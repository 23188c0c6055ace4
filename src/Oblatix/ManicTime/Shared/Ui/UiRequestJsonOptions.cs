using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = Create(true);

    public static readonly JsonSerializerOptions DefaultNotIndented = Create(false);

    private static JsonSerializerOptions Create(bool indented) => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = indented,
        Converters = { new JsonStringEnumConverter() },
    };
}
