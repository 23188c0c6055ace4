using Autofac;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// Adds this builder's registrations to an already built container.
    /// </summary>
    public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
    {
#pragma warning disable CS0618
        builder.Update(container);
#pragma warning restore CS0618
    }
}
