/// <summary>
/// Immutable license key that round-trips with its string form: Parse reads "(none)" or a
/// "name-value" string, and ToKeyString writes those same forms back.
/// </summary>
internal record LicenseKey(LicenseKeyKind Kind, string Name, string Value)
{
    /// <summary>
    /// Both parts are trimmed on construction, so " a - b " parses to Name "a" and Value "b".
    /// </summary>
    public string Name { get; } = Name?.Trim();
    public string Value { get; } = Value?.Trim();

    public static readonly LicenseKey Empty = new(LicenseKeyKind.None, null, null);

    public static LicenseKey Create(string name, string value) =>
        new(LicenseKeyKind.EmailAndHash, name, value);

    public string ToKeyString()
    {
        if (Kind is LicenseKeyKind.None)
        {
            return "(none)";
        }

        if (Kind is LicenseKeyKind.EmailAndHash)
        {
            if (string.IsNullOrEmpty(Name) is false)
            {
                if (string.IsNullOrEmpty(Value) is false)
                {
                    return $"{Name}-{Value}";
                }
            }
        }

        // An EmailAndHash key missing either part yields an empty string rather than a lone dash.
        return string.Empty;
    }

    public static LicenseKey Parse(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        if (key == "(none)")
        {
            return new LicenseKey(LicenseKeyKind.None, null, null);
        }

        var parts = key.Split("-");
        return new LicenseKey(LicenseKeyKind.EmailAndHash, parts[0], parts[1]);
    }
}
