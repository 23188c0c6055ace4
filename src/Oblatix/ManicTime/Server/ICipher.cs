namespace Oblatix.ManicTime.Server;

public interface ICipher
{
    string Encrypt(string value);

    string Decrypt(string value);

    /// <summary>
    /// Null for a value that does not decrypt.
    /// </summary>
    string DecryptOrNull(string value);
}
