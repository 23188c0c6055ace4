/// <summary>
/// Licensing limits: disabled flag, optional expiry, user cap and organization.
/// </summary>
internal record LicenseOptions(
    bool IsDisabled,
    DateOnly? ExpiryDate,
    int? MaxUsers,
    string Organization);
