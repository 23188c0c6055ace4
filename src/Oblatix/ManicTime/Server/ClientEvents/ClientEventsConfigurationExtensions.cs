using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;

namespace Oblatix.ManicTime.Server.ClientEvents;

/// <summary>
/// The SignalR hub through which the server tells connected clients of changes.
/// </summary>
public class ClientEventsHub : Hub;

public static class ClientEventsConfigurationExtensions
{
    public static IApplicationBuilder UseClientEvents(this IApplicationBuilder app)
        => app.UseEndpoints(endpoints => endpoints.MapHub<ClientEventsHub>("/clientEvents"));
}
