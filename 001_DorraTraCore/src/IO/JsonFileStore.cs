using System.Text.Json;
using DorraTra.Core.Async;
using DorraTra.Core.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Core.IO;

/// <summary>
/// JSON 파일 하나를 통째로 다루는 상자.
/// </summary>
/// <remarks>
/// <para><b>가지</b>:
/// <list type="number">
///   <item><c>Load</c> — 없는 파일·읽기 실패·깨진 내용을 가른다. <b>읽기는 잠그지 않는다</b>:
///   <see cref="AtomicFile"/> 의 제자리 대치가 완전한 내용만 남기기 때문이다. 읽기가 막히면
///   잠시 기다려 다시 읽고, 그래도 막히면 기본값을 돌려주며 이 경로의 통째 저장을 막는다.
///   내용이 깨진 경우에 한해 <b>잠금을 잡고 다시 읽는다</b> — 다른 쪽이 아직 쓰는 중일
///   수 있어서다. 다시 읽어도 깨져 있으면 곁다리(<c>.corrupted-&lt;시각&gt;.bak</c>)로 옮기고
///   기본값을 준다 — 사용자는 곁다리 파일로 되찾을 수 있다.</item>
///   <item><c>Save</c> — 잠금을 잡고 통째 대치. 읽지 못한 경로에서는 덮어쓰지 않는다.</item>
///   <item><c>Update</c> — 잠금을 잡은 <b>채</b> 파일을 새로 읽고, 고친 값을 <b>잠금
///   안에서</b> 대치한다. 읽기에 실패하면 고치지 않고 예외로 알린다 — 기본값으로 저장해
///   옛 파일을 날리지 않는다.</item>
/// </list>
/// </para>
///
/// <para><b>잠금 시간초과</b>: 고치기는 던진다(<see cref="LockTimeoutPolicy.Throw"/>, 기본
/// 10초 — <c>lockTimeout</c> 인수로 줄일 수 있다) — 손대는 쪽이 "지키지 못함"을 알아야
/// 한다(조용한 버림 금지). 저장은 <b>잠금 없이 간다</b>(<see cref="LockTimeoutPolicy.ProceedUnlocked"/>).
/// 깨진 내용의 재읽기는 잠금을 못 잡으면 격리를 미루고 기본값을 준다.</para>
/// </remarks>
public sealed class JsonFileStore<T> where T : class, new()
{
    private const string LogArea = "JsonFileStore";
    private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(10);

    private readonly JsonSerializerOptions _options;

    public JsonFileStore(string path, JsonSerializerOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        FilePath = Path.GetFullPath(path);
        _options = options ?? JsonOptions.PrettyCaseInsensitive;
    }

    /// <summary>이 상자가 바라보는 파일 경로(절대 경로로 정해진 것).</summary>
    public string FilePath { get; }

    /// <summary>
    /// 읽기 — 잠그지 않는다. 파일이 없거나 빈 파일이면 기본값,
    /// 내용이 깨져 있으면 다시 읽어 보고(그때는 잠금을 잡는다) 그래도 깨졌으면 곁다리로 옮긴 뒤 기본값
    /// (이유는 로그에 남는다). 읽기가 막히면(잠김·권한) 다시 읽어 보기를 거친 뒤
    /// 기본값 + <see cref="JsonStoreHealth"/>의 이름 올림 + 이 상태에서의 <see cref="Save"/>
    /// 막힘 — 읽지도 못한 파일은 옮기지 않는다: 다시 읽히면 정상 읽기가 돌아오고 저장도 풀린다.
    /// </summary>
    public T Load()
    {
        // Every Load rewrites the shared health entry for this path, so a successful read anywhere
        // lifts the save block for all stores on the same path.
        var value = LoadCore(out var status);
        LastLoadStatus = status;
        if (status == JsonLoadStatus.Unreadable)
            JsonStoreHealth.MarkUnreadable(FilePath, "read failed after retries");
        else
            JsonStoreHealth.MarkReadable(FilePath);
        return value;
    }

    /// <summary>
    /// 읽기 — 결과 가짓수를 알린다(「실패한 읽기」와 「파일이 없어 기본값」은
    /// 다르다). JsonStoreHealth 의 이름 올림도 같이 한다.
    /// </summary>
    public T Load(out JsonLoadStatus status)
    {
        var value = LoadCore(out status);
        LastLoadStatus = status;
        if (status == JsonLoadStatus.Unreadable)
            JsonStoreHealth.MarkUnreadable(FilePath, "read failed after retries");
        else
            JsonStoreHealth.MarkReadable(FilePath);
        return value;
    }

    /// <summary>마지막 <see cref="Load()"/>가 알린 결과 가짓수.</summary>
    public JsonLoadStatus LastLoadStatus { get; private set; }

    /// <summary>이 파일 칸이 읽지 못한 칸으로 이름 올라 있나(통째 저장을 막는 칸).</summary>
    public bool IsReadBlocked => JsonStoreHealth.IsUnreadable(FilePath);

    private T LoadCore(out JsonLoadStatus status)
    {
        // 읽기 실패는 다시 읽어 보기(200→1000ms)를 거친 뒤에야 기본값으로 물러난다.
        var read = SharedFile.TryReadAllText(FilePath, out var text);
        // Only Failed is retried: with delays {200, 1000} a locked file is read up to three times
        // and blocks the caller for about 1.2 s before giving up.
        for (int attempt = 0; read == SharedReadStatus.Failed
            && attempt < JsonStoreHealth.ReadRetryDelaysMs.Length; attempt++)
        {
            System.Threading.Thread.Sleep(JsonStoreHealth.ReadRetryDelaysMs[attempt]);
            read = SharedFile.TryReadAllText(FilePath, out text);
        }
        switch (read)
        {
            case SharedReadStatus.NotFound:
                status = JsonLoadStatus.Missing;
                return new T();

            case SharedReadStatus.Failed:
                DiagLog.Warn(LogArea, "읽기 실패(재시도 끝) — 기본값을 돌려주고 이 경로의 통째 저장을 막습니다: " + FilePath);
                status = JsonLoadStatus.Unreadable;
                return new T();

            default:
                if (TryDeserialize(text, out var value, out var error))
                {
                    status = JsonLoadStatus.Ok;
                    return value;
                }

                // 내용이 깨짐 — 곧장 곁다리로 옮기지 않는다: 다른 쪽이 마저 쓰는 중인
                // 파일일 수 있다. 잠금을 잡고 다시 읽어 정말 깨진 것임을
                // 확인한 뒤에만 옮긴다.
                using (var _ = FileLock.Acquire(FilePath, DefaultLockTimeout, LockTimeoutPolicy.ReturnNull))
                {
                    if (_ is null)
                    {
                        // 잠금을 못 잡음 — 격리는 다음 기회로 미루고 기본값을 낸다.
                        Trace("깨진 JSON — 잠금을 못 잡아 격리는 미루고 기본값을 돌려줍니다: " + FilePath + ": " + error);
                        // Quarantined is reported even though nothing was moved yet; the file
                        // stays and is checked again on the next Load.
                        status = JsonLoadStatus.Quarantined;
                        return new T();
                    }
                    return ReadFreshLockedWithStatus(throwOnReadFailure: false, out status);
                }
        }
    }

    /// <summary>
    /// 저장 — 잠금을 잡고 통째 대치. 읽기가 막힌 경로에서는
    /// 덮어쓰지 않는다(<see cref="JsonStoreReadFailedException"/>).
    /// </summary>
    /// <exception cref="JsonStoreReadFailedException">이 경로가 읽지 못한 칸으로 이름 올라 있을 때.</exception>
    public void Save(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // This check comes before serializing and locking, so a store whose last read failed never
        // replaces a file it could not read with a default value.
        JsonStoreHealth.ThrowIfUnreadable(FilePath);
        var json = SerializeForDisk(value);
        // 잠금 시간초과는 잠금 없이 통째 대치(01-04 그림 C).
        using var _ = FileLock.Acquire(FilePath, DefaultLockTimeout, LockTimeoutPolicy.ProceedUnlocked);
        AtomicFile.WriteAllText(FilePath, json);
    }

    // ── 묶어 내리기 ──────────────────────────────────────────────────────
    // 잇따라 들어온 값 중 마지막 값만 남기고, 지연이 비면 한 번 내린다.
    /// <summary>묶어 내림의 기본 지연 — 500ms 가 비면 한 번 내린다.</summary>
    public static readonly TimeSpan DefaultSaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly object _pendingLock = new();
    private Debouncer? _saveDebouncer;
    private T? _pendingValue;
    private TimeSpan _saveDelay;

    /// <summary>
    /// 묶어 저장 — 값을 대기 칸에 두고, 지연(<paramref name="delay"/>, 기본
    /// <see cref="DefaultSaveDelay"/>)이 비면 마지막 값만 한 번 저장한다.
    /// </summary>
    public void SaveDebounced(T value, TimeSpan? delay = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        Debouncer debouncer;
        lock (_pendingLock)
        {
            // Only the last value is kept; earlier values passed before the delay elapses are
            // never written.
            _pendingValue = value;
            var effective = delay ?? DefaultSaveDelay;
            // 처음이거나 지연이 바뀌었을 때만 새로 만든다.
            if (_saveDebouncer is null || effective != _saveDelay)
            {
                // A different delay replaces the debouncer; the wait already queued on the old one
                // is dropped, and the new Invoke takes its place.
                _saveDebouncer?.Dispose();
                _saveDebouncer = new Debouncer(effective);
                _saveDelay = effective;
            }
            debouncer = _saveDebouncer;
        }
        debouncer.Invoke(() => FlushPendingSave());
    }

    /// <summary>묶여 있는 저장이 남아 있는가.</summary>
    public bool HasPendingSave
    {
        get { lock (_pendingLock) return !ReferenceEquals(_pendingValue, null); }
    }

    /// <summary>
    /// 묶여 있는 저장을 디스크에 바로 내린다(기다리지 않음). 내릴 값이 없거나
    /// 저장이 실패하면 false.
    /// </summary>
    public bool FlushPendingSave()
    {
        T? pending;
        Debouncer? debouncer;
        // Taking and clearing the value in one step means a value is written at most once even if
        // a timer flush and a manual flush race.
        lock (_pendingLock) { pending = _pendingValue; _pendingValue = null; }
        lock (_pendingLock) { debouncer = _saveDebouncer; }
        debouncer?.Cancel();     // 남은 기다림을 거둔다(중복 내림 방지)
        // Save exceptions that are not in the filter list, such as JsonStoreReadFailedException's
        // IOException base, are caught; other exception types propagate to the debouncer thread.
        if (pending is null) return false;
        try { Save(pending); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or NotSupportedException)
        {
            DiagLog.Warn(LogArea, $"묶어 저장 실패({FilePath}): {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 잠금 아래서 고쳐 쓰기 — 파일을 새로 읽고·고쳐·제자리에 대치한다.
    /// 읽을 수 없으면 고치지 않는다 — 읽기 실패 뒤에 <b>기본값으로 저장하는 일은
    /// 하지 않는다</b>. 잠금은 기본 10초(<c>lockTimeout</c> 인수로 줄일 수 있다)
    /// 안에서 <b>잡지 못하면 던진다</b> — 고치기는 조용히 포기하지 않는다.
    /// 깨진 파일은 곁다리로 옮기고 기본값을 고치기의 바탕으로 삼는다.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="mutate"/> 가 null.</exception>
    /// <exception cref="InvalidOperationException"><paramref name="mutate"/> 가 null 을 돌려줌.</exception>
    /// <exception cref="IOException">읽기를 결정적으로 알 수 없어(공유 위반 등) 고치지 않음.</exception>
    /// <exception cref="TimeoutException">잠금을 잡지 못해(시간초과 — 호출자의 뒤처리가 맡음).</exception>
    /// <exception cref="UnauthorizedAccessException">권한 부족.</exception>
    public T Update(Func<T, T> mutate, TimeSpan? lockTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        using var _ = FileLock.Acquire(FilePath, lockTimeout ?? DefaultLockTimeout, LockTimeoutPolicy.Throw);
        // The read happens under the same lock as the write, so no other locking writer can slip
        // in between read and replace. A corrupt file is moved aside and mutate gets a new T().
        var current = ReadFreshLocked(throwOnReadFailure: true);
        var updated = mutate(current) ?? throw new InvalidOperationException("mutate 가 null 을 돌려줬습니다 — 저장하지 않았습니다.");
        AtomicFile.WriteAllText(FilePath, SerializeForDisk(updated));
        return updated;
    }

    // ── 쓰기 서식 ──────────────────────────────────────────────────────

    /// <summary>
    /// 기본 서식으로 쓸 때의 서식 — NaN·±무한대를 표시 글월로 적는 변환기를 얹는다.
    /// </summary>
    private static readonly Lazy<JsonSerializerOptions> s_defaultWriteOptions = new(() =>
        new JsonSerializerOptions(JsonOptions.PrettyCaseInsensitive)
        {
            Converters = { new NonFiniteMarkingDoubleConverter() },
        });

    /// <summary>
    /// 저장할 글월을 만든다. 기본 서식이면 유한하지 않은 숫자 칸을 표시한 뒤
    /// 빼고 쓴다(NaN 이 쓰기 도중에 저장을 막던 일).
    /// </summary>
    private string SerializeForDisk(T value)
    {
        // Only the shared default options get the NaN handling; any custom options serialize
        // directly and may throw on non-finite numbers.
        if (!ReferenceEquals(_options, JsonOptions.PrettyCaseInsensitive))
            return JsonSerializer.Serialize(value, _options);
        var json = JsonSerializer.Serialize(value, s_defaultWriteOptions.Value);
        // 표시 글월이 없으면 그대로 쓴다.
        if (!json.Contains("\"" + NonFiniteSentinel + "\"", StringComparison.Ordinal)) return json;
        var node = System.Text.Json.Nodes.JsonNode.Parse(json);
        StripNonFinite(node);
        Trace("유한하지 않은 숫자(NaN·무한대) 칸을 빼고 저장합니다(옛 빌드 호환): " + FilePath);
        // Object members holding the sentinel are removed, and array slots become 0, so a list of
        // [1, NaN] is saved as [1, 0] to keep positions.
        return node?.ToJsonString(_options) ?? json;
    }

    /// <summary>칸이 <see cref="NonFiniteMarkingDoubleConverter"/> 의 표시 글월인가.</summary>
    private static bool IsSentinel(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) && s == NonFiniteSentinel;

    /// <summary>
    /// 표시 칸을 빼낸다 — 개체에서는 칸을 지우고, 배열에서는 0 으로 바꾼다.
    /// </summary>
    private static void StripNonFinite(System.Text.Json.Nodes.JsonNode? node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                var drop = new List<string>();
                foreach (var kv in obj)
                {
                    if (IsSentinel(kv.Value)) drop.Add(kv.Key);
                    else StripNonFinite(kv.Value);
                }
                foreach (var k in drop) obj.Remove(k);
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                for (int i = 0; i < arr.Count; i++)
                {
                    // An array keeps its length, so indexes after a non-finite element stay in
                    // place.
                    if (IsSentinel(arr[i])) arr[i] = System.Text.Json.Nodes.JsonValue.Create(0);
                    else StripNonFinite(arr[i]);
                }
                break;
        }
    }

    /// <summary>유한하지 않은 숫자를 대신 적는 표시 글월.</summary>
    internal const string NonFiniteSentinel = "__DorraTra.NonFinite__";

    private sealed class NonFiniteMarkingDoubleConverter : System.Text.Json.Serialization.JsonConverter<double>
    {
        /// <summary>
        /// Read accepts "NaN", "Infinity" and "-Infinity" strings so files written with named
        /// floating-point values still load, though only with the default write options.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String
                ? reader.GetString() switch
                {
                    "NaN" => double.NaN,
                    "Infinity" => double.PositiveInfinity,
                    "-Infinity" => double.NegativeInfinity,
                    var s => double.Parse(s ?? string.Empty, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                }
                : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // A non-finite value is written as the sentinel string, and SerializeForDisk strips it
            // before the text reaches disk.
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteStringValue(NonFiniteSentinel);
        }

        // — 사전 열쇠로 쓰일 때
        public override double ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => double.Parse(reader.GetString() ?? string.Empty, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

        public override void WriteAsPropertyName(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WritePropertyName(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    // ── 읽기 한가지(_options 사용) ──────────────────────────────────────────

    /// <summary>잠금을 잡은 채 파일을 새로 읽는다(Update 가 쓴다). 깨진 내용은 곁다리로 옮기고 기본값.</summary>
    private T ReadFreshLocked(bool throwOnReadFailure)
        => ReadFreshLockedWithStatus(throwOnReadFailure, out _);

    private T ReadFreshLockedWithStatus(bool throwOnReadFailure, out JsonLoadStatus loadStatus)
    {
        var read = SharedFile.TryReadAllText(FilePath, out var text);
        if (read == SharedReadStatus.NotFound)
        {
            loadStatus = JsonLoadStatus.Missing;
            return new T();
        }
        if (read == SharedReadStatus.Failed)
        {
            if (throwOnReadFailure)
                throw new IOException("파일을 읽지 못해 고치지 않습니다(덮어쓰면 기존 내용이 사라짐): " + FilePath);
            loadStatus = JsonLoadStatus.Unreadable; return new T();
        }
        if (TryDeserialize(text, out var value, out var error))
        {
            loadStatus = JsonLoadStatus.Ok;
            return value;
        }

        // Moving aside happens only while the caller holds the lock; if the move fails the corrupt
        // file stays and the default is still returned.
        Quarantine(error);
        loadStatus = JsonLoadStatus.Quarantined;
        return new T();
    }

    private bool TryDeserialize(string text, out T value, out string error)
    {
        value = null!;
        error = string.Empty;
        // An empty or whitespace-only file counts as corrupt, not missing, and so is moved aside
        // after the locked reread.
        if (string.IsNullOrWhiteSpace(text)) { error = "빈 파일"; return false; }
        try
        {
            value = JsonSerializer.Deserialize<T>(text, _options)!;
            if (value is null) { error = "null 리터럴"; return false; }
            return true;
        }
        catch (JsonException ex) { error = ex.Message; return false; }
        catch (NotSupportedException ex) { error = ex.Message; return false; }
    }

    // ── 격리(곁다리 파일로 옮김) ───────────────────────────

    /// <summary>깨진 파일을 이웃 이름(<c>.corrupted-&lt;시각&gt;.bak</c>)으로 옮긴다.
    /// 옮기지 못하면 원본을 지키고 기본값으로 진행한다.</summary>
    private void Quarantine(string reason)
    {
        var ts = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var quarantined = FilePath + ".corrupted-" + ts + ".bak";
        // After 99 existing names the move targets an existing name, fails, and the corrupt file
        // is left as it is.
        for (int i = 1; File.Exists(quarantined) && i < 100; i++)
            quarantined = $"{FilePath}.corrupted-{ts}-{i}.bak";

        try
        {
            File.Move(FilePath, quarantined);
            Trace($"깨진 JSON 을 격리했습니다 → {quarantined} ({reason})");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace($"깨진 JSON 격리 실패({ex.GetType().Name}: {ex.Message}) — 기본값으로 진행: {FilePath} ({reason})");
        }
    }

    private static void Trace(string msg) => DiagLog.WarnWithTrace(LogArea, LogArea, msg);
}
