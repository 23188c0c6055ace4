// Stand-in for the outside signed licence-key check. It refuses every key: no name and key pass.
internal static class SignedLicenseKeyCheck
{
    public static EmbeddedLicense Check(string name, string key) => null;
}
