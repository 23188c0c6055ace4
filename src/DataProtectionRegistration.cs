/*
 * On non-Windows systems, registers ASP.NET Core data protection so its key ring goes through the
 * FileSystemXmlRepository resolved from the Autofac container, with a no-op XML encryptor. On
 * Windows it returns without registering anything.
 */
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

internal static class DataProtectionRegistration
{
    public static void AddDataProtectionWithAutofacKeys(this IServiceCollection services, IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = container.Resolve<FileSystemXmlRepository>();
            });
    }
}
