// Stand-in for the program's update site, which can't be had: a small HTTP server on 127.0.0.1
// that serves the files of one folder (releases.json, and whatever installers or pages it holds)
// at the paths UpdateCheckService asks for. Point the program at it with
// DALTAZO_UPDATE_SITE=http://127.0.0.1:<port>.
//
//   dotnet run --project stubs/UpdateServer -- [folder] [port]     (defaults: ./site 8765)
using System.Net;
using System.Net.Sockets;

namespace UpdateServerStub;

public sealed class UpdateServer : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener = new();

    /// <summary>Serves <paramref name="root"/> on 127.0.0.1; port 0 takes a free port.</summary>
    public UpdateServer(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            string path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
            if (context.Request.HttpMethod != "GET" || !path.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }

            byte[] body = await File.ReadAllBytesAsync(path);
            response.ContentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".json" => "application/json; charset=utf-8",
                ".html" => "text/html; charset=utf-8",
                _ => "application/octet-stream"
            };
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }

    public static void Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "site");
        int port = args.Length > 1 ? int.Parse(args[1]) : 8765;
        using var server = new UpdateServer(root, port);
        Console.WriteLine($"Serving {Path.GetFullPath(root)} at {server.BaseUrl}/ (Ctrl+C stops)");
        Thread.Sleep(Timeout.Infinite);
    }
}
