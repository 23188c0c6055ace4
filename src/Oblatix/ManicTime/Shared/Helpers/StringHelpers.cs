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

public static class CaseHelpers
{
    public static string ToCamelCase(this string value) => string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToPascalCase(this string value) => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
}
