namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start's command-line switches: --init-db and --json-console.
/// </summary>
public record ServerStartupArguments(bool InitDb, bool JsonConsole)
{
    public static ServerStartupArguments Parse(string[] args)
        => new(args.Contains("--init-db"), args.Contains("--json-console"));
}
