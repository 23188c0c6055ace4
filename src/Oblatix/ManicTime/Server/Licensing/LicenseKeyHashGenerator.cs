/*
 * Returns the Base64 MD5 digest of a license key's UTF-8 bytes, using one hash instance shared by
 * every call.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        var hash = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToBase64String(hash);
    }
}
