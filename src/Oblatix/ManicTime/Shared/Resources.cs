namespace Oblatix.ManicTime.Shared;

public static class Resources
{
    public const string ManicTime_FriendlyName_is_invalid = "Friendly name '{0}' is invalid.";
    public const string ManicTime_Persisting_data_protection_key__0__to_file__1_ = "Persisting data protection key {0} to file {1}";
    public const string ManicTime_Unable_to_decrypt_file__0__with_data_protection_keys__Skipping_file_ = "Unable to decrypt file {0} with data protection keys. Skipping file.";
    public const string ManicTime_ApplicationEncryptionIsNotInitialized = "Application encryption is not initialized.";
}
