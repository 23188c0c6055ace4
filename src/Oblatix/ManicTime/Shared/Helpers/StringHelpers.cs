namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringHelpers
{
    public static bool EqualsIgnoringCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The non-empty lines, trimmed; null gives none.
    /// </summary>
    public static string[] SplitIntoLines(this string value)
        => value?.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
}
