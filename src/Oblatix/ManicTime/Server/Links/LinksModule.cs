/*
 * Registers Uris with Autofac as the implementation of IUris.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Links;

public class LinksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<Uris>().As<IUris>();
	}
}
