internal record LicenseOptions(
    bool IsEnabled,
    DateOnly? ExpiryDate,
    int? MaxUsers,
    string Organization);
