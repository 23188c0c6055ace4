using Autofac;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// The key for the web categorization service; null when there is none.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync();
}

public class WebCatApiKeyProviderModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DocumentRevisionProvider>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<HashedWebCatApiKeyProvider>().SingleInstance();
        builder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IMultitenancySettings>().Enabled
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : c.Resolve<HashedWebCatApiKeyProvider>()).SingleInstance();
    }
}
