/*
 * Registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi only on Windows;
 * elsewhere the builder is returned unchanged and nothing here provides that interface.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public static class ActiveDirectoryConfigurationExtensions
    {
        public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
        {
            if (OperatingSystem.IsWindows())
            {
                builder.RegisterType<WindowsActiveDirectoryApi>()
                    .As<IActiveDirectoryApi>()
                    .SingleInstance();
            }

            return builder;
        }
    }
}
