using System.Net;
using System.Net.Sockets;

namespace Horizon.Tests;

// A small HTTP server on 127.0.0.1 for the tests: answers each path from Routes and counts the requests.
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    public Dictionary<string, Func<string, (int Status, byte[] Body)>> Routes { get; } = new();
    public List<string> Requests { get; } = new();
    public Uri BaseUri { get; }

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUri.ToString());
        listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            string path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path + (body.Length > 0 ? "?" + body : ""));
            var (status, bytes) = Routes.TryGetValue(path, out var route) ? route(body) : (404, Array.Empty<byte>());
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
