using Autofac;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Registers every UI request handler the program holds, and the timeline and tag services.
/// </summary>
public class UiModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
        builder.RegisterType<TagEditorService>().InstancePerLifetimeScope();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
    }
}
