/*
 * Loads key and IV bytes from string table entries into two ciphers. It also offers TripleDES
 * string encryption that turns UTF-8 plaintext into Base64 ciphertext and back. SetKey and SetIv,
 * called by LoadKey and LoadIv, must both run before Encrypt or Decrypt. Otherwise
 * InvalidOperationException is thrown.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class KeyMaterialLoader
{
    internal static void LoadKey()
    {
        string keyText = StringTable.yyl(4540);
        // Each char is cast to a byte, so only the low 8 bits of each UTF-16 code unit are kept.
        // The AES material is instead decoded from Base64.
        TripleDesCipher.SetKey(keyText.Select(c => (byte) c).ToArray());
        AesXmlProtector.SetKey(Convert.FromBase64String(StringTable.yyl(4503)));
    }

    internal static void LoadIv()
    {
        string ivText = StringTable.yyl(4188);
        TripleDesCipher.SetIv(ivText.Select(c => (byte) c).ToArray());
        AesXmlProtector.SetIv(Convert.FromBase64String(StringTable.yyl(4183)));
    }
}

internal static class TripleDesCipher
{
    /// <summary>
    /// Each delegate returns the captured array itself, so later changes to that array by the
    /// caller affect every later operation.
    /// </summary>
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string plainText)
    {
        EnsureInitialized();
        // A new TripleDES instance is created for each call, so calls share no cipher state. The
        // default .NET mode is CBC with PKCS7 padding.
        using (var tripleDes = TripleDES.Create())
        using (var encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv())) {
            byte[] inputBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Convert.ToBase64String(encryptedBytes);
        }
    }

    internal static string Decrypt(string cipherText)
    {
        EnsureInitialized();
        using (var tripleDes = TripleDES.Create())
        using (var decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv())) {
            byte[] inputBytes = Convert.FromBase64String(cipherText);
            // Invalid Base64 throws FormatException. A wrong key, IV or corrupted data usually
            // throws CryptographicException on padding.
            byte[] decryptedBytes = decryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }

    private static void EnsureInitialized()
    {
        // The check requires both the key and the IV. Setting only one of them still throws.
        if (_getKey == null || _getIv == null)
            throw new InvalidOperationException(StringTable.yyl(4519));
    }
}
