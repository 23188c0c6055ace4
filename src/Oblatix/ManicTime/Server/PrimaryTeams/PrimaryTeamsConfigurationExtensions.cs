using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamsConfigurationExtensions
    {
        public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
        {
            // All three are singletons: the observer's subscription and the scheduler's pending
            // work must be shared by the startup service and other consumers.
            builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

            return builder;
        }
    }
}
