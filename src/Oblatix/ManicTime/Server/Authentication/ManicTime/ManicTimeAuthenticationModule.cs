using Autofac;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One key repository and one token format serve the whole process.
        builder.RegisterType<FileSystemXmlRepository>().SingleInstance();
        builder.RegisterType<BearerTokenFormat>().SingleInstance();
    }
}
