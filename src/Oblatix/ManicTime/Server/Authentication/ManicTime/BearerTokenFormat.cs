using System.Globalization;
using Microsoft.AspNetCore.DataProtection;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Bearer tokens: a user id and an expiry time, protected with ASP.NET data protection.
/// </summary>
public class BearerTokenFormat
{
    private readonly IDataProtector _protector;
    private readonly IGlobalAppSettingsSnapshot _settings;

    public BearerTokenFormat(IDataProtectionProvider dataProtectionProvider, IGlobalAppSettingsSnapshot settings)
    {
        _protector = dataProtectionProvider.CreateProtector("BearerToken");
        _settings = settings;
    }

    public TimeSpan Lifetime => TimeSpan.FromHours(_settings.Get<double?>("authentication.tokenLifetimeHours") ?? 24);

    public string Protect(int userId)
        => _protector.Protect(userId.ToString(CultureInfo.InvariantCulture) + "|" + DateTime.UtcNow.Add(Lifetime).Ticks.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The user id of a token that is whole and not expired; otherwise null.
    /// </summary>
    public int? Unprotect(string token)
    {
        try
        {
            var parts = _protector.Unprotect(token).Split('|');
            return new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc) > DateTime.UtcNow
                ? int.Parse(parts[0], CultureInfo.InvariantCulture)
                : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
