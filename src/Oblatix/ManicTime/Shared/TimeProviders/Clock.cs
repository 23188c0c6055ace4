using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class Clock
{
    public static TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    public static DateTimeOffset Now() => TimeProvider.GetLocalNow();

    public static IServiceCollection AddClockTimeProvider(this IServiceCollection services) => services.AddSingleton(_ => TimeProvider);
}
