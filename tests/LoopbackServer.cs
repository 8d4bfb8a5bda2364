/*
 * Test HTTP server on a free loopback port. It records each request as its path and body, then
 * answers with the status and bytes the handler returns for that path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GachaOps.Core.Tests;

/// <summary>An HTTP listener on 127.0.0.1 that keeps each request ("path body") and answers through a handler.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    public List<string> Requests { get; } = [];
    public string Url { get; }

    public LoopbackServer(Func<string, (int Status, byte[] Body)> handler)
    {
        // Binding port 0 lets the system pick a free port. The listener is stopped so that
        // HttpListener can take the same port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                // Requests is filled on the background loop while tests read it, hence the lock.
                // The body is read before the handler runs.
                lock (Requests) Requests.Add(path + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                var (status, body) = handler(path);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
    }

    public static (int, byte[]) Text(string text) => (200, Encoding.UTF8.GetBytes(text));

    public void Dispose() => _listener.Close();
}
