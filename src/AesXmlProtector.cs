/*
 * Encrypts and decrypts XML elements with AES, using a key and IV supplied once through SetKey and
 * SetIv. If either is missing, both conversions throw InvalidOperationException. EncryptElement
 * serializes the element through a CryptoStream into a byte array. DecryptElement pushes those
 * bytes back through a decrypting stream and parses the plaintext as XML.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared;
using JetBrains.Annotations;


[UsedImplicitly]
internal static class AesXmlProtector
{
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;

    internal static void SetKey(byte[] key)
    {
        // The lambda returns the caller's own array, so later changes to that array change the key
        // used.
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    public static byte[] EncryptElement(XElement element)
    {
        if (_getKey is null || _getIv is null)
        {
            throw new InvalidOperationException(Resources.ManicTime_ApplicationEncryptionIsNotInitialized);
        }

        using var aesAlg = Aes.Create();
        using var encryptor = aesAlg.CreateEncryptor(_getKey(), _getIv());
        using var memoryStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // FlushFinalBlock writes the padded last block; without it ToArray would miss the tail
            // of the ciphertext.
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }
    }

    [MustUseReturnValue]
    public static XElement DecryptElement(byte[] encrypted)
    {
        if (_getKey is null || _getIv is null)
        {
            throw new InvalidOperationException(Resources.ManicTime_ApplicationEncryptionIsNotInitialized);
        }

        using var aesAlg = Aes.Create();
        using var decryptor = aesAlg.CreateDecryptor(_getKey(), _getIv());
        using var memoryStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
        {
            // Decryption also writes into the stream, so the plaintext collects in memoryStream
            // and is rewound before parsing.
            cryptoStream.Write(encrypted);
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;
            return XElement.Load(memoryStream);
        }
    }
}
