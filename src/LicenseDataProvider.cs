/// <summary>
/// Reads licence keys: the signed-key check says whether a name and key were issued, and for how
/// many users.
/// </summary>
internal class LicenseDataProvider
{
    public LicenseOptions GetLicenseOptions(string name, string key)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            return null;

        var license = SignedLicenseKeyCheck.Check(name, key);
        return license == null ? null : new LicenseOptions(false, null, license.SeatCount, license.Owner);
    }

    public LicenseOptions Validate(string name, string key) => GetLicenseOptions(name, key);

    public LicenseOptions GetLicenseCheckModel(string name, string key) => GetLicenseOptions(name, key);
}

internal enum LicenseKeyKind
{
    None = 0,
    EmailAndHash = 1,
}
