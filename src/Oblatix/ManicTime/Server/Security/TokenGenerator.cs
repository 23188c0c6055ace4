using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
