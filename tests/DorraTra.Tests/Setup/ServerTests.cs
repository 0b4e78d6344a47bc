/*
 * Runs the setup's login check and connection probe against a real HttpListener on a free loopback
 * port. A background loop answers each request with whatever the _answer delegate returns, and
 * each test swaps that delegate. The loop also records a one-line summary of every request in
 * _seen. A second free port, _nobody, is never opened, so requests to it are refused.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelbeDexSetup;

namespace DorraTra.Tests.Setup;

/// <summary>The setup's login check and server probe against an HttpListener on 127.0.0.1.</summary>
public sealed class ServerTests : IDisposable
{
    readonly HttpListener _http = new();
    /// <summary>
    /// The listener loop writes this list on another thread while the tests read it, hence the lock
    /// around each add.
    /// </summary>
    readonly List<string> _seen = [];
    Func<HttpListenerRequest, (int status, string body, string? retryAfter)> _answer = _ => (200, "", null);
    readonly string _url;
    readonly string _nobody = "http://127.0.0.1:" + FreePort();
    readonly SetupLang L = new("en");

    static int FreePort()
    {
        // Port 0 lets the system pick a free port. The port is read back and the listener stopped,
        // leaving the port for the caller to bind.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    public ServerTests()
    {
        _url = "http://127.0.0.1:" + FreePort();
        _http.Prefixes.Add(_url + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var ctx = await _http.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Each summary joins the method, path, Authorization header and body, skipping any
                // part that is empty.
                lock (_seen) _seen.Add(string.Join(" ", new[] { ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], body }.Where(x => !string.IsNullOrEmpty(x))));
                var (status, text, retry) = _answer(ctx.Request);
                ctx.Response.StatusCode = status;
                if (retry is not null) ctx.Response.AddHeader("Retry-After", retry);
                var bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _http.Close();

    [Fact]
    public async Task Login_200_checks_the_account_then_logs_the_token_out()
    {
        _answer = r => (200, r.Url!.AbsolutePath.EndsWith("login") ? """{"token":"tok-1"}""" : "", null);
        // A null result means the login worked. The token from the login reply is sent straight
        // back to the logout endpoint as a Bearer header.
        Assert.Null(await SetupWindow.CheckLoginAt(L, _url + "/", "kim", "p w"));
        Assert.Equal(["POST /api/auth/login {\"username\":\"kim\",\"password\":\"p w\"}", "POST /api/auth/logout Bearer tok-1"], _seen);
    }

    [Fact]
    public async Task Login_errors_become_the_texts_the_user_sees()
    {
        _answer = _ => (401, """{"error":"bad_login"}""", null);
        // A known error code maps to its own text. An unknown code falls back to lg.err.other,
        // filled with the status and the code.
        Assert.Equal(L["lg.err.bad_login"], await SetupWindow.CheckLoginAt(L, _url, "kim", "x"));

        _answer = _ => (401, """{"error":"expired_account"}""", null);
        Assert.Equal(L.F("lg.err.other", "401 expired_account"), await SetupWindow.CheckLoginAt(L, _url, "kim", "x"));

        // No retryAfterSeconds in the body: the Retry-After header gives 90 s, shown as 2 minutes.
        _answer = _ => (429, """{"error":"too_many_attempts"}""", "90");
        var until = await SetupWindow.CheckLoginAt(L, _url, "kim", "x");
        Assert.StartsWith("Too many attempts. Try again after ", until);
        Assert.EndsWith("(about 2 min).", until);

        // A port with no listener gives the unreachable text.
        Assert.Equal(L["lg.err.unreachable"], await SetupWindow.CheckLoginAt(L, _nobody, "kim", "x"));
    }

    [Fact]
    public async Task Probe_tells_an_answering_server_from_a_closed_port()
    {
        _answer = _ => (404, "", null);
        // A 404 still counts as Ok because the server answered. The closed port gets the code
        // refused and, once ApplyFix has run, a hint whose second argument is that port. Both the
        // code text and the hint key exist in the English texts.
        var report = await ConnProbe.RunAsync([_url, _nobody]);
        ConnProbe.ApplyFix(report);

        var (up, down) = (report.Items[0], report.Items[1]);
        Assert.True(up.Ok, up.Code);
        Assert.Null(up.Hint);
        Assert.False(down.Ok);
        Assert.Equal("refused", down.Code);
        Assert.Equal("conn.hint.refused", down.Hint);
        Assert.Equal(new Uri(_nobody).Port.ToString(), down.HintArgs[1]);
        Assert.True(L.Has("conn.code." + down.Code) && L.Has(down.Hint!));
    }
}
