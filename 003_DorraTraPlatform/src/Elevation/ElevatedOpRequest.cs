namespace DorraTra.Platform.Elevation;

/// <summary>관리자 작업 요청 — 작업 이름과 문자열 인자.</summary>
public sealed record ElevatedOpRequest(string Op, IReadOnlyDictionary<string, string> Args)
{
    /// <summary>
    /// Creates a request with no args, so Arg returns "" for every key.
    /// </summary>
    public ElevatedOpRequest(string op) : this(op, new Dictionary<string, string>())
    {
    }

    /// <summary>인자 값 — 없으면 빈 문자열.</summary>
    public string Arg(string key) => Args.TryGetValue(key, out var value) ? value : "";
}
