/// <summary>
/// Supplies a shared default pairing of a license key with license options.
/// </summary>
internal record SettingPair(LicenseKey Kind, LicenseOptions Details)
{
	public static readonly SettingPair Default =
		new(LicenseKey.Empty, new LicenseOptions(false, null, ConstantProvider.yyr(6), null));
}
