using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;

namespace Oblatix.ManicTime.Server.Hosting;

public static class ReverseProxyConfigurationExtensions
{
    /// <summary>
    /// Takes the client address and scheme from forwarded headers sent by the named proxies.
    /// </summary>
    public static IApplicationBuilder UseReverseProxy(this IApplicationBuilder app, string[] addresses, string[] networks)
    {
        // With neither proxies nor networks given, forwarded headers are ignored entirely.
        if ((addresses?.Length ?? 0) == 0 && (networks?.Length ?? 0) == 0)
            return app;

        var options = new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto };
        // A malformed address or network throws at startup through Parse.
        foreach (var address in addresses ?? [])
            options.KnownProxies.Add(IPAddress.Parse(address));
        foreach (var network in networks ?? [])
            options.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(network));

        return app.UseForwardedHeaders(options);
    }
}
