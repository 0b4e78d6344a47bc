using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeDexSetup;

/// <summary>
/// 설치 묶음의 설명(setup info JSON). 같은 JSON 전체가 <see cref="Payload.SetupJson"/> 으로 설치 단계에 간다.
/// 예: <c>{"station":{"version":"0.4.1","size":70254592,"sha256":"…"},"blender":{"version":"4.2.3","size":361758720},
/// "servers":["http://host:18090"],"token":"…","tokenUses":2,"tokenExpiresAt":"2025-01-31T12:00:00Z"}</c>
/// </summary>
public sealed class SetupInfo
{
    /// <summary>한 배포판 — 판, 크기(바이트), SHA-256(16진).</summary>
    public sealed class Rel
    {
        public string Version { get; set; } = "";
        public long Size { get; set; }
        public string? Sha256 { get; set; }
    }

    public List<string> Servers { get; set; } = [];
    /// <summary>등록 토큰이 묶음에 들어 있다(JSON 의 "token").</summary>
    [JsonIgnore] public bool HasToken { get; set; }
    public int TokenUses { get; set; }
    /// <summary>UTC.</summary>
    public DateTime TokenExpiresAt { get; set; }
    [JsonIgnore] public bool TokenExpired => HasToken && TokenExpiresAt <= DateTime.UtcNow;
    /// <summary>설치할 PelbeDex — Size 와 Sha256 은 앱 zip 의 것.</summary>
    public Rel Station { get; set; } = new();
    public Rel? Blender { get; set; }
}

/// <summary>
/// 설치 묶음 — 앱 zip 과 setup info JSON. 묶음의 모양: [앱 zip][setup info JSON, UTF-8][꼬리 24바이트:
/// zip 길이 int64 LE, JSON 길이 int64 LE, ASCII "PBDXPAY1"]. 실행 파일 옆의 "실행파일이름.payload" 파일이거나,
/// 실행 파일 끝에 그대로 붙어 있다. zip 의 SHA-256 은 JSON 의 station.sha256.
/// </summary>
public sealed class Payload
{
    private const string Magic = "PBDXPAY1";
    private const int TrailerSize = 24;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly long _zipAt, _zipLength;
    private readonly object _gate = new();
    private byte[]? _zip;
    private long? _unpacked;

    /// <summary>묶음이 든 파일(실행 파일이나 .payload), 미리보기면 "demo".</summary>
    public string Source { get; }
    public SetupInfo Info { get; }
    /// <summary>setup info JSON 원문 — 설치 단계(PelbeDex.exe install --setup-stdin)의 입력.</summary>
    public string SetupJson { get; }

    private Payload(string source, SetupInfo info, string json, long zipAt, long zipLength, byte[]? zip = null)
    {
        Source = source; Info = info; SetupJson = json; _zipAt = zipAt; _zipLength = zipLength; _zip = zip;
    }

    /// <summary>실행 파일 옆의 .payload, 없으면 실행 파일에 붙은 묶음. 둘 다 없으면 null.</summary>
    public static Payload? Find(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        return Open(Path.ChangeExtension(exePath, ".payload")) ?? Open(exePath);
    }

    private static Payload? Open(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < TrailerSize) return null;
            var tail = new byte[TrailerSize];
            fs.Seek(-TrailerSize, SeekOrigin.End);
            fs.ReadExactly(tail);
            if (Encoding.ASCII.GetString(tail, 16, 8) != Magic) return null;
            long zipLength = BinaryPrimitives.ReadInt64LittleEndian(tail), jsonLength = BinaryPrimitives.ReadInt64LittleEndian(tail.AsSpan(8));
            long jsonAt = fs.Length - TrailerSize - jsonLength, zipAt = jsonAt - zipLength;
            if (zipLength <= 0 || jsonLength <= 0 || zipAt < 0) return null;
            var bytes = new byte[jsonLength];
            fs.Seek(jsonAt, SeekOrigin.Begin);
            fs.ReadExactly(bytes);
            string json = Encoding.UTF8.GetString(bytes);
            var info = JsonSerializer.Deserialize<SetupInfo>(json, Json)!;
            using (var doc = JsonDocument.Parse(json))
                info.HasToken = doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() != "";
            return new Payload(path, info, json, zipAt, zipLength);
        }
        catch (Exception) { return null; }   // 읽을 수 없는 묶음은 없는 것과 같다
    }

    /// <summary>미리보기(스냅샷)용 — zip 없이 설명만 가진 묶음.</summary>
    public static Payload Fake(SetupInfo info) => new("demo", info, JsonSerializer.Serialize(info, Json), 0, 0, []);

    /// <summary>앱 zip 을 한 번만 읽어 둔다.</summary>
    private byte[] Zip()
    {
        lock (_gate)
        {
            if (_zip is not null) return _zip;
            var zip = new byte[_zipLength];
            using var fs = new FileStream(Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Seek(_zipAt, SeekOrigin.Begin);
            fs.ReadExactly(zip);
            return _zip = zip;
        }
    }

    /// <summary>zip 의 SHA-256 이 setup info 의 station.sha256 과 같은지. <paramref name="actual"/> 은 계산한 값(16진).</summary>
    public bool HashOk(out string actual)
    {
        actual = Convert.ToHexStringLower(SHA256.HashData(Zip()));
        return string.Equals(actual, Info.Station.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>앱 zip — 부를 때마다 새로 여는, 위치를 옮길 수 있는 읽기 전용 스트림.</summary>
    public Stream OpenZip() => new MemoryStream(Zip(), writable: false);

    /// <summary>풀었을 때의 크기.</summary>
    public readonly record struct UnpackedSize(long Bytes);

    public UnpackedSize Unpacked()
    {
        if (_unpacked is null)
        {
            using var zip = new ZipArchive(OpenZip(), ZipArchiveMode.Read);
            _unpacked = zip.Entries.Sum(e => e.Length);
        }
        return new UnpackedSize(_unpacked.Value);
    }
}
