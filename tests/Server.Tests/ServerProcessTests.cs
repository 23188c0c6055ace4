using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using Server.Shell;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Runs the built server as its users do, from a copy of the program folder whose settings file
/// names the port and folders.
/// </summary>
public class ServerProcessTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own copy of the program and
    /// its own data, logs and keys.
    /// </summary>
    private readonly string _programDir = Directory.CreateTempSubdirectory("server-program").FullName;
    private readonly string _url;

    public ServerProcessTests()
    {
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_programDir, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var settings = JObject.Parse(File.ReadAllText(Path.Combine(_programDir, Program.SettingsFileName)));
        // These are relative names, and the process starts with the copy as its working directory,
        // so the first test expects both folders inside it.
        settings["dataDir"] = "MyData";
        settings["logsDir"] = "MyLogs";
        // The same address goes into the settings, the client's base address and the "Listening
        // on" check.
        _url = "http://127.0.0.1:" + TestSettings.FreePort();
        settings["web"]!["url"] = _url;
        File.WriteAllText(Path.Combine(_programDir, Program.SettingsFileName), settings.ToString());
    }

    private string KeysDir => Path.Combine(_programDir, "MyData", "dataProtectionKeys");

    [Fact]
    public async Task StartServesThePageAndSigtermStopsTheProcess()
    {
        var output = await RunAsync(async client =>
        {
            var page = await client.GetStringAsync("/");
            Assert.Contains("<html", page);
        });

        Assert.Contains("started.", output);
        Assert.Contains("Listening on " + _url, output);
        Assert.Contains("stopped.", output);
        Assert.True(Directory.Exists(Path.Combine(_programDir, "MyLogs")));
        Assert.Empty(Directory.GetFiles(Path.Combine(_programDir, "MyLogs"), "DatabaseCommands*"));
        Assert.True(Directory.Exists(Path.Combine(_programDir, "MyData")));
    }

    [Fact]
    public async Task DataProtectionKeyIsEncryptedAndStillDecryptsAfterRestart()
    {
        await RunAsync(_ => Task.CompletedTask);
        var keyFile = Assert.Single(Directory.GetFiles(KeysDir, "*.dp"));
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));

        await RunAsync(_ => Task.CompletedTask);

        Assert.Equal(new[] { keyFile }, Directory.GetFiles(KeysDir, "*.dp"));
        Assert.DoesNotContain("Unable to decrypt", ReadLogs());
    }

    [Fact]
    public async Task UnreadableKeyFileIsDroppedWithLoggedErrorAndALockedOneIsKept()
    {
        Directory.CreateDirectory(KeysDir);
        var badFile = Path.Combine(KeysDir, "key-bad.dp");
        File.WriteAllText(badFile, "not encrypted");
        var lockedFile = Path.Combine(KeysDir, "key-locked.dp");
        File.WriteAllText(lockedFile, "not encrypted");

        using (File.Open(lockedFile, FileMode.Open, FileAccess.Read, FileShare.None))
            await RunAsync(_ => Task.CompletedTask);

        Assert.False(File.Exists(badFile));
        Assert.True(File.Exists(lockedFile));
        Assert.Contains("Unable to decrypt file " + badFile, ReadLogs());
    }

    private string ReadLogs()
        => string.Concat(Directory.GetFiles(Path.Combine(_programDir, "MyLogs")).Select(File.ReadAllText));

    private async Task<string> RunAsync(Func<HttpClient, Task> whileRunning)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", "Server.dll")
        {
            WorkingDirectory = _programDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var output = new System.Text.StringBuilder();
        // Output arrives on pool threads, hence the lock. The null line at the end of the stream
        // adds one empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Standard error is drained without being kept, so a full pipe cannot block the server.
        process.BeginErrorReadLine();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(_url) };
            await WaitUntilStartedAsync(client);
            await whileRunning(client);
        }
        finally
        {
            // SIGTERM is sent through the kill command, so these tests need a system that has it.
            // The orderly shutdown is what logs "stopped.".
            Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
            Assert.True(process.WaitForExit(30_000), "The server did not stop.");
        }

        // Without a timeout, WaitForExit also waits until the redirected output has been read to
        // its end, so the returned text is complete.
        process.WaitForExit();
        lock (output)
            return output.ToString();
    }

    private static async Task WaitUntilStartedAsync(HttpClient client)
    {
        // Up to 300 tries 100 ms apart, about 30 s in all. Refused connections and non-OK answers
        // are both retried.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if ((await client.GetAsync("/")).StatusCode == HttpStatusCode.OK)
                    return;
            }
            catch (HttpRequestException)
            {
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The server did not start.");
    }
}
