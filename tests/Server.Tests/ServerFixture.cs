using System.Net;
using System.Net.Sockets;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.TimeProviders;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// One server started in this process as Main starts it, on a free port with its own folders and
/// the database command log on.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public ServerFixture()
    {
        Root = Directory.CreateTempSubdirectory("server-tests").FullName;
        var settingsJson = TestSettings.Create(Root, "databaseCommands");
        Settings = new GlobalAppSettings(settingsJson);
        DataDir = Settings.GetSnapshot().DataDir();

        TestKeys.EnsureLoaded();
        LogWriter = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = LogWriter;

        Controller = new WebHostController(Settings, LogWriter, () => TimeSpan.Zero);
        Url = Controller.Initialize<Startup>(new ServerStartupArguments(false, false), [], true);
        Client = new HttpClient { BaseAddress = new Uri(Url) };

        for (var i = 0; i < 100 && Client.GetAsync("/").Result.StatusCode == HttpStatusCode.ServiceUnavailable; i++)
            Thread.Sleep(100);
    }

    public string Root { get; }
    public string DataDir { get; }
    public string Url { get; }
    public GlobalAppSettings Settings { get; }
    public FileLoggerWriter LogWriter { get; }
    public WebHostController Controller { get; }
    public HttpClient Client { get; }

    public T Resolve<T>() => Startup.Container.Resolve<T>();

    /// <summary>
    /// Makes a built-in user with a password, as an admin would, and signs in through /api/token.
    /// </summary>
    public async Task<(ServerUser User, HttpResponseMessage TokenResponse)> CreateUserAndSignInAsync(bool admin, string password = "secret", string signInPassword = null)
    {
        var users = Resolve<IUserService>();
        var user = await users.CreateUserAsync(UserServiceTests.Source(admin: admin), default);
        user = await users.ResetPasswordHardAsync(new ManicTimeUser(user.Username, null, password, "token", "cookie"), default);
        return (user, await SignInAsync(user.Username, signInPassword ?? password));
    }

    public Task<HttpResponseMessage> SignInAsync(string username, string password)
        => Client.PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = username,
            ["password"] = password,
        }));

    public async Task<(ServerUser User, HttpClient Client)> SignedInAsync(bool admin)
    {
        var (user, response) = await CreateUserAndSignInAsync(admin);
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
        return (user, new HttpClient { BaseAddress = new Uri(Url), DefaultRequestHeaders = { Authorization = new("Bearer", token) } });
    }

    public Lazy<Task<HttpClient>> AdminClient => _adminClient ??= new(async () => (await SignedInAsync(true)).Client);

    /// <summary>
    /// The one plain user that the tests share: the trial licence has room for few active users.
    /// </summary>
    public Lazy<Task<(ServerUser User, HttpClient Client)>> PlainUser => _plainUser ??= new(() => SignedInAsync(false));

    public Lazy<Task<HttpClient>> UserClient => _userClient ??= new(async () => (await PlainUser.Value).Client);

    private Lazy<Task<HttpClient>> _adminClient;
    private Lazy<Task<(ServerUser User, HttpClient Client)>> _plainUser;
    private Lazy<Task<HttpClient>> _userClient;

    public IServiceProvider Services => new AutofacServiceProvider(Startup.Container);

    public void Dispose()
    {
        Controller.Stop("tests done");
        Controller.Shutdown();
    }
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

public static class TestKeys
{
    private static readonly Lazy<bool> Loaded = new(() =>
    {
        StringTable.Initialize(Directory.CreateTempSubdirectory("server-keys").FullName);
        KeyMaterialLoader.LoadKey();
        KeyMaterialLoader.LoadIv();
        return true;
    });

    /// <summary>
    /// Loads one key material for the whole test run, as the start does for the server.
    /// </summary>
    public static void EnsureLoaded() => _ = Loaded.Value;
}

public static class TestContainer
{
    /// <summary>
    /// A container built as the start builds it, with its own store, and its startup services
    /// started; the running server's container stays the current one.
    /// </summary>
    public static IContainer Create(Action<JObject> configure = null)
    {
        TestKeys.EnsureLoaded();
        StorageConfigurationStartupService.DefaultProviderName = "SQLite";
        var settings = TestSettings.Create(Directory.CreateTempSubdirectory("server-container").FullName);
        configure?.Invoke(settings);
        var previous = Startup.Container;
        AutofacConfiguratorFactory.Create(new GlobalAppSettings(settings), new ServerStartupArguments(false, false)).Configure();
        var container = Startup.Container;
        Startup.Container = previous;

        var builder = new ContainerBuilder();
        builder.Populate(new ServiceCollection().AddLogging().AddClockTimeProvider());
        builder.UpdateContainer(container);
        container.Resolve<StartupServiceController>().StartAllServicesAsync(default).GetAwaiter().GetResult();
        return container;
    }
}

public static class TestSettings
{
    /// <summary>
    /// The shipped settings, with folders under root, a free port, and optionally the database
    /// command log on.
    /// </summary>
    public static JObject Create(string root, string withCommandLog = null)
    {
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Program.SettingsFileName)));
        settings["dataDir"] = Path.Combine(root, "data");
        settings["logsDir"] = Path.Combine(root, "logs");
        settings["web"]!["url"] = "http://127.0.0.1:" + FreePort();
        if (withCommandLog != null)
            settings["logging"]!["databaseCommands"] = "Commands";
        return settings;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
