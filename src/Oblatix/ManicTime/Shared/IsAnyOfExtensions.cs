namespace Oblatix.ManicTime.Shared;

public static class IsAnyOfExtensions
{
    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
}
