using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class StringExtensions
{
    public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}
