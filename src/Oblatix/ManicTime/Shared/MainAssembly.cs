using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}

public static class HostEnvironment
{
    public static string Type =>
        Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST") != null ? "Kubernetes"
        : OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService"
        : "Console";
}

public static class ResourceHelper
{
    public static string GetStringResourceByFullName(string name)
    {
        using var stream = MainAssembly.Current.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing resource " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
