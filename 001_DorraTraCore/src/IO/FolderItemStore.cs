using System.Runtime.CompilerServices;
using System.Text.Json;
using DorraTra.Core.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Core.IO;

/// <summary>
/// 폴더를 통째로 다루는 상자 — 폴더 안의 파일 하나 = 항목 하나.
/// </summary>
/// <remarks>
/// <para><b>왜 상자인가</b>: 폴더를 훑어 읽되 어느 한 파일이 깨져도 그 파일만 건너뛰고
/// 나머지는 돌려주며 멈추지 않는다. 건너뛴 파일은 실패 목록에, 옮긴 파일은 격리 목록에
/// 남는다.</para>
///
/// <para><b>읽기 실패는 빈 목록이 아니다</b>: 잠김·네트워크 끊김으로 <i>폴더</i>를
/// 못 읽으면 <see cref="FolderItemLoadResult{T}.FolderUnreadable"/> 로 돌려준다. 빈 목록으로
/// 보이면 그 상태에서 저장이 좋은 폴더를 덮어 지운다(09-10).</para>
///
/// <para><b>식별</b>: 실제 식별은 항목이 정하는 한 칸의 열쇠(<see cref="FolderItemStoreOptions{T}.KeyOf"/>)로
/// 맺고, 파일 이름은 표시용으로 부른다. 열쇠 없는 항목은 파일 이름으로 열쇠를 붙이고,
/// 같은 폴더에 열쇠가 둘 이상이면 한쪽에 갈래를 붙여 구분한다.</para>
///
/// <para><b>카탈로그를 두지 않는다</b>: "어떤 파일이 이 폴더에 속하나"는
/// 항상 디스크에서 다시 읽은 답이다. 항목↔경로의 짝은 불러온 <b>항목 개체</b>에만 붙는다
/// (<see cref="ConditionalWeakTable{TKey,TValue}"/>). 짝은 불러오기와
/// <see cref="Remember(T, string)"/> 가 적고, <see cref="Forget"/>·<see cref="Delete"/> 가 지운다.</para>
///
/// <para><b>스레드</b>: 이 상자 자체의 짝 표(<see cref="PathOf"/>·<see cref="Remember(T, string)"/>)는
/// 잠근다. 파일 읽기·쓰기와 불러온 목록은 호출자가 자기 쪽에서 잠근다.</para>
/// </remarks>
public sealed class FolderItemStore<T> where T : class
{
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    private readonly FolderItemStoreOptions<T> _options;
    // 표는 "어느 자리에 저장돼 있나"만 담는다 — 그 자리에 지금 있나는 적을 수 없다.
    private readonly ConditionalWeakTable<T, Entry> _paths              // 항목 → 경로·열쇠
        = new();
    private readonly object _gate = new();          // 표를 잠근다

    /// <exception cref="ArgumentException"><paramref name="folder"/> 가 비정상.</exception>
    public FolderItemStore(string folder, FolderItemStoreOptions<T> options)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.KeyOf);    // 식별 짝 — 쓰는 쪽이 알리는 결
        Folder = Path.GetFullPath(folder);
        _options = options;
    }

    /// <summary>이 상자가 바라보는 폴더(절대 경로).</summary>
    public string Folder { get; }

    // ── 훑어 읽기 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 폴더의 모든 항목을 읽는다. 폴더 자체를 못 읽으면
    /// <see cref="FolderItemLoadResult{T}.FolderUnreadable"/> — 빈 목록과
    /// 다른 뜻이다.
    /// </summary>
    public FolderItemLoadResult<T> LoadAll()
    {
        var items = new List<T>();
        var failed = new List<string>();
        var quarantined = new List<string>();

        if (!Directory.Exists(Folder))
        {
            // Exists also reports false when the folder cannot be reached, so only a folder that
            // is really missing counts as empty.
            try { File.GetAttributes(Folder); }
            catch (Exception ex) when (ex is (IOException and not FileNotFoundException and not DirectoryNotFoundException)
                                    or UnauthorizedAccessException or System.Security.SecurityException)
            {
                DiagLog.Warn(_options.LogArea, $"폴더에 닿지 못함 — 빈 목록(저장으로 덮지 말 것): {Folder}: {ex.Message}");
                return new FolderItemLoadResult<T>(items, failed, quarantined, true);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
            }
            return new FolderItemLoadResult<T>(items, failed, quarantined, false);
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(Folder, _options.SearchPattern, SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or System.Security.SecurityException)
        {
            // 폴더 자체가 못 읽힘 — 빈 목록으로 덮지 않는다(09-10).
            DiagLog.Warn(_options.LogArea, $"폴더 목록을 못 읽음 — 빈 목록(저장으로 덮지 말 것): {Folder}: {ex.Message}");
            return new FolderItemLoadResult<T>(items, failed, quarantined, true);
        }

        // Sorting makes the load order, and so which of two duplicate keys keeps its name, the
        // same on every run whatever order the file system lists entries in.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        var readItems = new List<(T item, string path)>();

        foreach (var file in files)
        {
            // GetFiles matches short 8.3 names on Windows, so a pattern like "*.json" can also
            // return "x.json5"; the exact extension check drops those.
            if (!string.Equals(Path.GetExtension(file), _options.Extension, StringComparison.OrdinalIgnoreCase))
                continue;

            var item = ReadOne(file, quarantined, out var skip);
            if (item is null)
            {
                // A null item with skip false means the file vanished or was moved aside, so it is
                // not reported as failed; skip true means it stays on disk and will be seen again.
                if (skip) failed.Add(file);
                continue;
            }

            // Only empty or whitespace keys are filled from the file name, and only when SetKey
            // exists; without SetKey the item keeps no key and never takes part in duplicate
            // resolution.
            if (string.IsNullOrWhiteSpace(SafeKey(item)) && _options.SetKey is { } setKey)
            {
                // 열쇠 없는 항목 — 파일 이름을 열쇠로 붙인다.
                setKey(item, Path.GetFileNameWithoutExtension(file));
            }
            readItems.Add((item, file));
        }

        // 파일 이름이 열쇠와 맞는 항목이 먼저 자리를 잡고, 맞지 않는 항목은 뒤로 민다 —
        // 그래야 중복일 때 갈래가 붙는 쪽이 이름과 어긋난 항목이 된다(식별은 안 바뀐다).
        var taken = new HashSet<string>(_options.KeyComparer);
        // Reference equality is used so two items that compare equal by value still get their own
        // key entry.
        var keyOf = new Dictionary<T, string>(ReferenceEqualityComparer.Instance);
        // Items whose file name already matches their key are processed first, so on a clash the
        // renamed one is the copy whose name disagrees. For "a.json" holding key "b" and "b.json"
        // holding key "b", the second file keeps "b" and the first becomes "b (2)".
        foreach (var r in readItems.Where(r => KeyFromField(r)).Concat(readItems.Where(r => !KeyFromField(r))))
        {
            var key = SafeKey(r.item);
            // Add returns false on a duplicate. Without SetKey the duplicate is left as is, and
            // both items are remembered under the same key.
            if (!string.IsNullOrEmpty(key) && !taken.Add(key) && _options.SetKey is not null)
            {
                // 같은 열쇠가 둘 — 한쪽은 갈래를 따서 구분한다.
                var unique = _options.MakeUniqueKey is { } makeUnique
                    ? makeUnique(r.item, key, taken.Contains)
                    : UniqueKey(key, taken.Contains);
                DiagLog.Info(_options.LogArea, $"같은 열쇠가 둘 — '{unique}' 로 구분: {r.path}");
                _options.SetKey!(r.item, unique);
                key = unique;
                // The new key is added to taken so a later item cannot be given the same "(n)"
                // suffix.
                taken.Add(unique);
            }
            // key can be null here only when KeyOf failed or returned null; it is stored as is.
            keyOf[r.item] = key!;
        }

        // 정렬된 자리대로 담는다.
        foreach (var r in readItems)
        {
            // The second loop uses readItems, not the sorted sequence, so the result keeps
            // file-name order while the suffixes follow the priority order.
            Remember(r.item, r.path, keyOf[r.item]);
            items.Add(r.item);
        }
        return new FolderItemLoadResult<T>(items, failed, quarantined, false);
    }

    /// <summary>경로 하나를 읽는다 — 실패하면 <c>null</c>(이유는 로그에 남는다).</summary>
    public T? LoadFile(string path)
    {
        // The quarantine list is thrown away here; a corrupt single file is still moved aside if
        // options say so, but the caller only sees null.
        var item = ReadOne(Path.GetFullPath(path), new List<string>(), out _);
        if (item is not null) Remember(item, Path.GetFullPath(path), SafeKey(item));
        return item;
    }

    // ── 식별·결 ────────────────────────────────────────────────────────────

    /// <summary>항목이 지금 저장돼 있는 경로 — 모르면 <c>null</c>.</summary>
    public string? PathOf(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate)
            return _paths.TryGetValue(item, out var e) ? e.Path : null;
    }

    /// <summary>
    /// 항목을 이제부터 이 경로로 친다 — 저장한 쪽이 자리를 알려 줄 때 쓴다.
    /// </summary>
    public void Remember(T item, string path) => Remember(item, Path.GetFullPath(path), SafeKey(item));

    /// <summary>덜어 낸다(<see cref="PathOf"/> 가 <c>null</c> 이 된다).</summary>
    public void Forget(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate) _paths.Remove(item);
    }

    /// <summary>항목의 파일을 지운다(그 자리에 없어도 true). 짝은 잊는다.</summary>
    public bool Delete(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // With no remembered path, the name is rebuilt from the key; if the item was saved under a
        // suffixed name, that is not the file deleted.
        var path = PathOf(item) ?? Path.Combine(Folder, SafeStem(item) + _options.Extension);
        // On lock timeout the delete goes ahead without the lock, and true is returned even when
        // no file existed.
        using (FileLock.Acquire(path, LockTimeout, LockTimeoutPolicy.ProceedUnlocked))
        {
            if (File.Exists(path)) File.Delete(path);
        }
        Forget(item);
        return true;
    }

    // ── 새 항목의 자리 ─────────────────────────────────────────────────────

    /// <summary>
    /// 새 항목의 파일 경로를 정한다 — 열쇠(또는 파일 이름 칸)로 안전한 이름을 짓고,
    /// 디스크에 있거나 이미 짝 표에 오른 경로와 겹치면 유일한 이름을 고른다.
    /// <b>쓰지는 않는다</b>.
    /// </summary>
    public string NewPathFor(T item) => NewPathFor(item, null);

    private string NewPathFor(T item, string? allowExisting)
    {
        var stem = SafeStem(item);
        return FileNames.UniqueFilePath(Folder, stem, _options.Extension,
            p => !FileNames.SamePath(p, allowExisting) && (File.Exists(p) || IsTracked(p)),
            "file");
    }

    /// <summary>이 경로를 짝 표에 올려 둔 항목이 있나.</summary>
    private bool IsTracked(string path)
    {
        // This scans every tracked entry under the lock, so its cost grows with the number of
        // loaded items.
        lock (_gate)
            foreach (var kv in _paths)
                if (FileNames.SamePath(kv.Value.Path, path)) return true;
        return false;
    }

    private string SafeStem(T item)
    {
        string? raw;
        // FileStemOf, when given, decides the file name; otherwise the key does. KeyOf throwing
        // NullReference or InvalidOperation falls back to FallbackStem.
        try { raw = (_options.FileStemOf ?? _options.KeyOf)(item); }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException)
        { raw = null; }
        return FileNames.MakeSafe(raw, _options.FallbackStem);
    }

    private string? SafeKey(T item)
    {
        try { return _options.KeyOf(item); }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException)
        { return null; }
    }

    /// <summary>파일 이름이 항목의 열쇠와 맞는가 — 맞는 항목이 중복 가르기에서 먼저 자리를 잡는다.</summary>
    private bool KeyFromField((T item, string path) r)
        => _options.KeyComparer.Equals(Path.GetFileNameWithoutExtension(r.path),
            FileNames.MakeSafe(SafeKey(r.item), _options.FallbackStem));

    private void Remember(T item, string path, string? key)
    {
        lock (_gate) _paths.AddOrUpdate(item, new Entry(path, key));
    }

    private string SerializeItem(T item)
    {
        return _options.Serialize is { } s
            ? s(item)
            : JsonSerializer.Serialize(item, _options.JsonOptions ?? JsonOptions.PrettyCaseInsensitive);
    }

    // ── 내부 일꾼: 한 파일 읽기 ─────────────────────────────────────────────

    private T? ReadOne(string file, List<string> quarantined, out bool skip)
    {
        skip = false;
        try
        {
            // A MaxFileBytes of zero or less turns the size check off.
            if (_options.MaxFileBytes > 0)
            {
                long size = new FileInfo(file).Length;
                if (size > _options.MaxFileBytes)
                {
                    DiagLog.Warn(_options.LogArea, $"너무 큰 파일 — 건너뜀({size}B): {file}");
                    skip = true;
                    return null;
                }
            }

            var read = SharedFile.TryReadAllText(file, out var text);
            if (read == SharedReadStatus.NotFound)
                return null;               // 방금 사라짐 — 조용히
            if (read == SharedReadStatus.Failed)
            {
                // 파일은 그대로 남아 다음 훑기에 다시 잡힌다.
                DiagLog.Warn(_options.LogArea, $"읽기 실패(잠김·권한) — 건너뜀, 파일은 그대로: {file}");
                skip = true;
                return null;
            }

            T? item;
            try
            {
                // Deserializing the JSON literal null gives a null item and is handled like
                // corrupt content below.
                item = _options.Deserialize is { } de ? de(text) : JsonSerializer.Deserialize<T>(text, _options.JsonOptions ?? JsonOptions.PrettyCaseInsensitive);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException
                                    or FormatException or ArgumentException or InvalidOperationException)
            {
                // 로그에 남긴다 — 옮길지는 아래에서 옵션에 따라 정한다.
                DiagLog.Warn(_options.LogArea, $"깨진 파일: {file}: {ex.Message}");
                item = null;
            }
            if (item is null)
            {
                if (_options.QuarantineCorrupt)
                {
                    var moved = TryQuarantine(file);
                    if (moved is not null) quarantined.Add(moved);
                    else skip = true;       // 옮기지 못했으면 다음에 또 보인다 — 눈앞에 표시
                }
                else skip = true;
                return null;
            }

            // Normalize may change the item in place; returning false rejects it, but the file is
            // left untouched and counted as failed.
            if (_options.Normalize is { } normalize && !normalize(item, file))
            {
                // 손보기가 거절한 항목은 건너뛴다.
                DiagLog.Warn(_options.LogArea, $"손보기에서 거절 — 건너뜀: {file}");
                skip = true;
                return null;
            }
            return item;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or System.Security.SecurityException or NullReferenceException
                                or InvalidOperationException or ArgumentException or FormatException)
        {
            // This catch also covers exceptions thrown by the Deserialize and Normalize delegates
            // outside the inner catch, so one bad file never stops the folder scan.
            DiagLog.Warn(_options.LogArea, $"파일 하나를 건너뜀({ex.GetType().Name}): {file}: {ex.Message}");
            skip = true;
            return null;
        }
    }

    /// <summary>깨진 파일을 유일한 이름의 곁다리(<c>.corrupted-&lt;시각&gt;.bak</c>)로 옮긴다. 못 옮기면 <c>null</c>.</summary>
    private string? TryQuarantine(string file)
    {
        // The stamp is UTC with one-second steps; the -k suffix separates several moves within the
        // same second.
        var ts = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var quarantined = file + ".corrupted-" + ts + ".bak";
        // After 99 taken names the loop stops and the move is tried on an existing name, which
        // then fails and leaves the file in place.
        for (int k = 1; File.Exists(quarantined) && k < 100; k++)
            quarantined = $"{file}.corrupted-{ts}-{k}.bak";
        try
        {
            File.Move(file, quarantined);
            DiagLog.Warn(_options.LogArea, "깨진 파일을 옮김 → " + quarantined);
            return quarantined;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn(_options.LogArea, "깨진 파일 옮기기 실패(그대로 둠): " + file + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>열쇠 중복을 풀 가지 — 2부터 셈해 첫 남는 갈래를 준다.</summary>
    private static string UniqueKey(string key, Func<string, bool> taken)
    {
        for (int n = 2; n < 10000; n++)
        {
            string candidate = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{key} ({n})");
            if (!taken(candidate)) return candidate;
        }
        // Past 9999 taken candidates, an 8-hex-character random tail is used without checking it
        // against taken.
        return key + " " + Guid.NewGuid().ToString("N")[..8];
    }

    private sealed class Entry
    {
        public string Path;
        public string? Key;

        public Entry(string path, string? key)
        {
            Path = path;
            Key = key;
        }
    }
}
