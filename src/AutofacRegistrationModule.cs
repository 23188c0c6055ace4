/*
 * Registers the license evaluator and license settings updater as single shared Autofac instances,
 * and supplies a fixed display text.
 */
using Autofac;

public class AutofacRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseEvaluator>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
internal class DisplayTextProvider
{
    public string GetDisplayText()
    {
        return "Unassigned Global Application";
    }
}
