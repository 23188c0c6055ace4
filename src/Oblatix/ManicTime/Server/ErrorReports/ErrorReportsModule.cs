/*
 * Registers ErrorReportService with Autofac as the single shared IErrorReportService for the
 * container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ErrorReports;

public class ErrorReportsModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        builder.RegisterType<ErrorReportService>().As<IErrorReportService>().SingleInstance();
    }
}
