using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorraTra.Tests.Core;

/// <summary>HttpListener on 127.0.0.1 and a free port; the handler gets each request and its index.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _count;

    public LocalHttp(Action<HttpListenerContext, int> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { handle(ctx, Interlocked.Increment(ref _count) - 1); }
                finally { ctx.Response.Close(); }
            }
        });
    }

    public string Url { get; }
    public int Requests => _count;

    public static void Reply(HttpListenerContext ctx, int status, string body, string type = "text/plain")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
