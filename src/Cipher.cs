/*
 * Registers Cipher with Autofac as the single shared ICipher. Cipher hands strings straight to
 * TripleDesCipher, and DecryptOrNull turns a CryptographicException from decryption into null
 * instead of throwing.
 */
using System.Security.Cryptography;
using Autofac;
using Oblatix.ManicTime.Server;

class CipherModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        builder.RegisterType<Cipher>().As<ICipher>().SingleInstance();
    }
}

class Cipher : ICipher
{
    public string Encrypt(string value)
    {
        return TripleDesCipher.Encrypt(value);
    }

    public string Decrypt(string value)
    {
        return TripleDesCipher.Decrypt(value);
    }

    public string? DecryptOrNull(string value)
    {
        try
        {
            return Decrypt(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
