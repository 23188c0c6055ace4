// Stand-in for a Kubernetes API server, for the tests of the database lock: on a loopback port it
// answers the pod list (GET /api/v1/pods, with an optional fieldSelector=metadata.name=NAME) from
// the pods it is given, and writes a kubeconfig file that points the real client at it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

public sealed class KubernetesApiStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyDictionary<string, string> _podPhases;

    public KubernetesApiStandIn(IReadOnlyDictionary<string, string> podPhases)
    {
        _podPhases = podPhases;
        var portListener = new TcpListener(IPAddress.Loopback, 0);
        portListener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)portListener.LocalEndpoint).Port}/";
        portListener.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }

    /// <summary>
    /// Writes dir/.kube/config, where the client looks when HOME is dir.
    /// </summary>
    public string WriteKubeconfig(string dir)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, ".kube")).FullName, "config");
        File.WriteAllText(path, $"""
            apiVersion: v1
            kind: Config
            clusters:
            - name: stand-in
              cluster:
                server: {Url.TrimEnd('/')}
            contexts:
            - name: stand-in
              context:
                cluster: stand-in
                user: stand-in
            current-context: stand-in
            users:
            - name: stand-in
              user:
                token: stand-in
            """);
        return path;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (HttpListenerException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            var selector = context.Request.QueryString["fieldSelector"];
            var name = selector?.StartsWith("metadata.name=") == true ? selector["metadata.name=".Length..] : null;
            var found = context.Request.Url!.AbsolutePath == "/api/v1/pods";
            var items = _podPhases.Where(p => found && (name == null || p.Key == name))
                .Select(p => new { metadata = new { name = p.Key }, status = new { phase = p.Value } });
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { apiVersion = "v1", kind = "PodList", metadata = new { }, items }));
            context.Response.StatusCode = found ? 200 : 404;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
