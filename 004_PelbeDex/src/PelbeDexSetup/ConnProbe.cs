using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace PelbeDexSetup;

/// <summary>서버 연결 점검 — 주소마다 한 번 GET 해서 닿는지, 안 닿으면 어디서 막혔는지, 서버 시계와 얼마나 다른지 본다.</summary>
public static class ConnProbe
{
    /// <summary>주소 하나의 결과. <see cref="Code"/> 는 말 키 conn.code.*, <see cref="Hint"/> 는 고칠 방법의 말 키.</summary>
    public sealed class Item
    {
        public string Url = "";
        public bool Ok;
        /// <summary>ok · bad_url · dns · refused · timeout · tls · http · error</summary>
        public string Code = "";
        public string? Hint;
        public object[] HintArgs = [];
        /// <summary>HTTP 상태나 오류 문장 — 파일에 남긴다.</summary>
        internal string Detail = "";
    }

    public sealed class Report
    {
        public List<Item> Items = [];
        /// <summary>서버 시계 − 이 PC 시계(분). 답한 서버가 없으면 null.</summary>
        public double? ClockSkewMin;
        internal DateTime At = DateTime.Now;
    }

    /// <summary>모든 주소를 한꺼번에 점검한다(주소마다 10초). 서버가 HTTP 로 답하면(5xx 가 아니면) 닿은 것.</summary>
    public static async Task<Report> RunAsync(IEnumerable<string> urls)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var skews = new List<double>();
        async Task<Item> One(string url)
        {
            var it = new Item { Url = url };
            if (!Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                it.Code = "bad_url";
                return it;
            }
            try
            {
                using var r = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                it.Detail = ((int)r.StatusCode).ToString();
                if (r.Headers.Date is { } date)
                    lock (skews) skews.Add((date.UtcDateTime - DateTime.UtcNow).TotalMinutes);
                it.Ok = (int)r.StatusCode < 500;
                it.Code = it.Ok ? "ok" : "http";
            }
            catch (Exception ex)
            {
                it.Detail = ex.Message;
                it.Code = ex switch
                {
                    TaskCanceledException => "timeout",
                    HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "dns",
                    HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "tls",
                    HttpRequestException { InnerException: AuthenticationException } => "tls",
                    HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.ConnectionRefused } } => "refused",
                    HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "refused",
                    _ => "error",
                };
            }
            return it;
        }
        var items = await Task.WhenAll(urls.Select(One));
        return new Report { Items = [.. items], ClockSkewMin = skews.Count > 0 ? skews.Average() : null };
    }

    /// <summary>실패한 주소마다 고칠 방법(conn.hint.&lt;code&gt;: {0}=호스트, {1}=포트, {2}=자세히)을 붙인다.</summary>
    public static void ApplyFix(Report report)
    {
        foreach (var it in report.Items.Where(i => !i.Ok))
        {
            Uri.TryCreate(it.Url, UriKind.Absolute, out var u);
            it.Hint = "conn.hint." + it.Code;
            it.HintArgs = [u?.Host ?? it.Url, u?.Port.ToString() ?? "", it.Detail];
        }
    }

    /// <summary>점검 결과를 바탕 화면의 텍스트 파일로 남기고 그 경로를 돌려준다. <paramref name="text"/> 는 말 키 서식(키, 인자).</summary>
    public static string WriteDesktopFile(Report report, Func<string, object[], string> text, string fileName)
    {
        var sb = new StringBuilder();
        sb.AppendLine(text("conn.file_head", [report.At.ToString("yyyy-MM-dd HH:mm:ss"), Environment.MachineName]));
        sb.AppendLine();
        foreach (var it in report.Items)
        {
            sb.AppendLine(it.Url + " — " + text("conn.code." + it.Code, []) + (it.Detail.Length > 0 ? " (" + it.Detail + ")" : ""));
            if (it.Hint is not null) sb.AppendLine("  → " + text(it.Hint, it.HintArgs));
        }
        if (report.ClockSkewMin is double skew && Math.Abs(skew) > 5)
            sb.AppendLine().AppendLine(text("conn.hint.clock", [$"{Math.Round(skew)}m"]));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }
}
