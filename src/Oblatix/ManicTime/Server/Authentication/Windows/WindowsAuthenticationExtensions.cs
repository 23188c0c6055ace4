using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Authentication.Windows;

public static class WindowsAuthenticationExtensions
{
    /// <summary>
    /// Windows sign-in through Negotiate (Kerberos or NTLM); it runs on Windows only.
    /// </summary>
    public static IServiceCollection AddWindowsAuthentication(this IServiceCollection services)
    {
        services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
        return services;
    }
}
