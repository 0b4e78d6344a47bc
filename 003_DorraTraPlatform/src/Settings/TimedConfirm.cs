using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Settings;

// 종류별 규칙(판의 값을 덮는다).
public sealed class TimedConfirmRule
{
    // null = 호출자 값이나 판의 시간을 쓴다.
    public int? Seconds { get; set; }

    /// <summary>
    /// Stored as the enum name rather than a number; null means the rule leaves the choice unset.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TimedConfirmChoice? Choice { get; set; }
}

// 판 하나(성격 또는 종류별 규칙).
public sealed class TimedConfirmProfile
{
    /// <summary>
    /// 0 turns the countdown off (see TimedConfirmPolicy.Enabled). Normalize clamps this to 0
    /// through MaxSeconds.
    /// </summary>
    public int Seconds { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TimedConfirmChoice Choice { get; set; }

    /// <summary>
    /// New profiles pause by default, but DefaultUnattended sets this to false.
    /// </summary>
    public bool PauseOnActivity { get; set; } = true;

    // 키는 TimedConfirmSettings.KindKey. 규칙에 없으면 판의 값을 쓴다.
    public Dictionary<string, TimedConfirmRule> Kinds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

// 통합 카운트다운 설정 파일의 내용.
public sealed class TimedConfirmSettingsData
{
    /// <summary>
    /// Not checked anywhere in the code shown here.
    /// </summary>
    public int Version { get; set; } = 1;

    public TimedConfirmProfile Attended { get; set; } = TimedConfirmSettings.DefaultAttended();

    public TimedConfirmProfile Unattended { get; set; } = TimedConfirmSettings.DefaultUnattended();
}

// 물어보는 한 번마다 결정되는 값.
public readonly record struct TimedConfirmPolicy(
    int Seconds, TimedConfirmChoice Choice, bool PauseOnActivity, bool Unattended)
{
    /// <summary>
    /// A policy with Seconds 0 still asks the question but does not count down.
    /// </summary>
    public bool Enabled => Seconds > 0;

    // 묻지만 세지 않는 정책(권한 창의 기본값).
    public static TimedConfirmPolicy Off(bool unattended = false)
        => new(0, TimedConfirmChoice.No, PauseOnActivity: true, Unattended: unattended);
}

/// <summary>
/// 통합 카운트다운의 설정 저장소(시간·기본 선택·켜짐을 한 벌).
///
/// 파일: %AppData%\DorraTra\timed-confirm.json (DorraTra 전용 — 다른 앱과 같은
/// 폴더를 공유하지만 파일 이름이 달라 부딪히지 않는다).
/// </summary>
public static class TimedConfirmSettings
{
    // 카운트다운 최대 시간(초).
    public const int MaxSeconds = 3600;

    /// <summary>
    /// Guards _cached and _cachedStamp and serialises Update calls within this process.
    /// </summary>
    private static readonly object Lock = new();

    // JSON 직렬화 옵션.
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    
    /// <summary>테스트가 다른 경로를 쓰게 한다. null 로 되돌리면 실제 파일을 쓴다.</summary>
    internal static string? PathOverride { get; set; }

    /// <summary>
    /// Tests can point this at another file; otherwise it is the per-user roaming path.
    /// </summary>
    public static string FilePath =>
        PathOverride is { } path
            ? path
            : System.IO.Path.Combine(
                DorraTra.Core.Paths.FlowFolders.RoamingRoot,
                "DorraTra",
                "timed-confirm.json");

    /// <summary>이 호스트를 닿는 사람 없음으로 본다. <see cref="IsUnattendedNow"/> 에서 실행 환경 판정과 OR.</summary>
    public static bool UnattendedHost { get; set; }

    /// <summary>실행 환경이 닿는 사람 없음으로 본다(교육실·키오스크 등) — <see cref="UnattendedHost"/> 와 OR.</summary>
    public static bool IsUnattendedNow => UnattendedHost
        || DorraTra.Core.Hosting.UnattendedMode.IsUnattendedPc;

    /// <summary>종류별 규칙을 찾는 키(설정 파일이 쓴다).</summary>
    public static string KindKey(TimedConfirmKind kind) => kind switch
    {
        TimedConfirmKind.Elevation => "elevation",
        TimedConfirmKind.Install => "install",
        TimedConfirmKind.RestartShutdown => "restart",
        TimedConfirmKind.Update => "update",
        TimedConfirmKind.Delete => "delete",
        TimedConfirmKind.SystemRestart => "systemrestart",
        _ => "general",
    };

    /// <summary>되돌리기 어려운 결정(규칙이나 호출자가 정하지 않으면 기본으로 "아니요").</summary>
    public static bool IsRisky(TimedConfirmKind kind) => kind switch
    {
        TimedConfirmKind.Delete => true,
        _ => false,
    };

    // ── 기본값 ────────────────────────────────

    public static TimedConfirmProfile DefaultAttended() => new()
    {
        Seconds = 0,
        Choice = TimedConfirmChoice.No,
        PauseOnActivity = true,
    };

    /// <summary>
    /// Unattended machines count down 15 seconds and default to No, except these four kinds default
    /// to Yes. Delete and systemrestart are not listed here.
    /// </summary>
    public static TimedConfirmProfile DefaultUnattended() => new()
    {
        Seconds = 15,
        Choice = TimedConfirmChoice.No,
        PauseOnActivity = false,
        Kinds =
        {
            ["elevation"] = new TimedConfirmRule { Choice = TimedConfirmChoice.Yes },
            ["install"] = new TimedConfirmRule { Choice = TimedConfirmChoice.Yes },
            ["update"] = new TimedConfirmRule { Choice = TimedConfirmChoice.Yes },
            ["restart"] = new TimedConfirmRule { Choice = TimedConfirmChoice.Yes },
        },
    };

    // ── 계산 ────────────────────────────────────────────

    /// <summary>
    /// 정책을 만든다. callerSeconds 가 있으면 판의 값 대신 그 값을 쓴다.
    /// A ≥ B ≥ C: 종류별 규칙 > 호출자 값 > 그 판의 값.
    /// </summary>
    public static TimedConfirmPolicy Resolve(
        TimedConfirmSettingsData data,
        TimedConfirmKind kind,
        bool unattended,
        int? callerSeconds = null,
        TimedConfirmChoice? callerChoice = null)
    {
        // Profiles set to null by hand fall back to the defaults on the next line.
        ArgumentNullException.ThrowIfNull(data);

        // Example: unattended, Install, no caller values gives Seconds 15, Choice Yes (from the
        // rule), PauseOnActivity false.
        var profile = (unattended ? data.Unattended : data.Attended)
            ?? (unattended ? DefaultUnattended() : DefaultAttended());
        TimedConfirmRule? rule = null;
        // Kinds is case-insensitive and may be null if the JSON sets it to null; rule then stays
        // null.
        profile.Kinds?.TryGetValue(KindKey(kind), out rule);

        int seconds;
        // Records whether the rule set a choice, so a risky kind knows if anyone chose for it.
        TimedConfirmChoice? callerChoiceForRisky = rule?.Choice;
        TimedConfirmChoice choice;
        // A rule's own Seconds beats callerSeconds; a rule without Seconds still supplies its
        // Choice in every branch.
        if (rule?.Seconds is { } kindSeconds)
        {
            seconds = kindSeconds;
            choice = rule.Choice ?? callerChoice ?? profile.Choice;
        }
        else if (callerSeconds is { } cs)
        {
            seconds = cs;
            // The caller's choice is used only when the rule has none.
            choice = (rule?.Choice ?? callerChoice ?? profile.Choice);
        }
        else
        {
            seconds = profile.Seconds;
            choice = rule?.Choice ?? callerChoice ?? profile.Choice;
        }

        // For Delete, the choice becomes No unless the rule or the caller set one explicitly.
        if (IsRisky(kind) && callerChoiceForRisky is null && callerChoice is null)
            choice = TimedConfirmChoice.No;

        // SystemRestart: 카운트다운은 그대로 보이되 시간이 끝나면 언제나 *아니요*.
        if (kind == TimedConfirmKind.SystemRestart)
            choice = TimedConfirmChoice.No;

        // Caller seconds are not normalised beforehand, so the clamp happens here: 99999 becomes
        // 3600, and -5 becomes 0.
        return new TimedConfirmPolicy(Math.Clamp(seconds, 0, MaxSeconds), choice,
            profile.PauseOnActivity, unattended);
    }

    /// <summary>지금 환경(호스트 점검)으로 계산한다.</summary>
    public static TimedConfirmPolicy ResolveNow(
        TimedConfirmKind kind, int? callerSeconds = null, TimedConfirmChoice? callerChoice = null)
        => Resolve(Load(), kind, IsUnattendedNow, callerSeconds, callerChoice);

    // ── 읽기/쓰기 ────────────────────────────────────────

    // 다른 프로세스가 고쳐 쓴 것을 알아보는 확인 지문(길이+수정 시각). 값이 바뀌지 않으면 다시
    // 읽지 않는다.
    private static TimedConfirmSettingsData? _cached;
    /// <summary>
    /// null means the file was missing when the cache was filled.
    /// </summary>
    private static (DateTime ModifiedUtc, long Size)? _cachedStamp;

    /// <summary>저장된 값. 파일이 없거나 못 읽으면 기본값(불러오는 데 실패했다고 기본값을 저장하지는 않는다).</summary>
    public static TimedConfirmSettingsData Load()
    {
        lock (Lock)
        {
            var path = FilePath;
            var stamp = SharedSettingsFile.Stamp(path);
            // The cache is reused only if length and modified time both still match what was
            // cached.
            if (_cached is not null && Nullable.Equals(stamp, _cachedStamp))
                return _cached;

            var loaded = LoadFromDisk(path, out var failed);
            // A failed read keeps the last good data. With no cache, it returns defaults without
            // caching them, so the next call reads again.
            if (failed)
                return _cached ?? new TimedConfirmSettingsData();
            _cached = loaded;
            _cachedStamp = stamp;
            return loaded;
        }
    }

    /// <summary>
    /// 읽기→변경→저장을 프로세스 안 잠금과 파일별 Mutex 로 묶는다.
    /// 동시 쓰기는 잘못된 JSON이 아니라 *한쪽이 마지막으로 이긴 것*이 된다.
    /// 못 읽음을 "파일 없음=기본값 쓰기"와 섞지 않는다 — 못 읽으면 저장하지 않고 false 를 돌려준다.
    /// </summary>
    public static bool Update(Action<TimedConfirmSettingsData> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var ok = false;
        // The in-process lock wraps the cross-process mutex, so threads here queue before touching
        // the mutex.
        lock (Lock)
        {
            var path = FilePath;
            SharedSettingsFile.WithLock(path, () =>
            {
                // This re-reads from disk instead of using _cached, so changes made by other
                // processes are kept.
                var current = LoadFromDisk(path, out var failed);

                if (failed)
                {
                    DiagLog.Warn("TimedConfirm", "설정 파일을 읽지 못해 저장하지 않았습니다(다른 앱의 값 보호): " + path);
                    return;
                }

                change(current);
                // Normalising after the callback keeps its values in range and drops unknown keys
                // before saving.
                Normalize(current);

                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                DorraTra.Core.IO.AtomicFile.WriteAllText(path, JsonSerializer.Serialize(current, JsonOptions));
                _cached = current;
                // The stamp is taken after the write, so the next Load does not re-read our own
                // file.
                _cachedStamp = SharedSettingsFile.Stamp(path);
                ok = true;
            });
        }
        return ok;
    }

    /// <summary>테스트 전용: 파일을 건드리지 않고 문자열로 통한다.</summary>
    public static string ToJson(TimedConfirmSettingsData data) => JsonSerializer.Serialize(data, JsonOptions);

    public static TimedConfirmSettingsData FromJson(string json)
    {
        // The JSON literal "null" deserialises to null, which is turned into a JsonException here.
        var data = JsonSerializer.Deserialize<TimedConfirmSettingsData>(json, JsonOptions)
            ?? throw new JsonException("empty");
        Normalize(data);
        return data;
    }

    // 쓰기/읽기 전에 값을 범위 안으로 묶는다(손으로 고친 숫자가 너무 긴
    // 카운트다운이 되지 않게 한다). 알 수 없는 종류 키는 버린다 — 다음에 저장되면 없어진다.
    internal static void Normalize(TimedConfirmSettingsData data)
    {
        data.Attended ??= DefaultAttended();
        data.Unattended ??= DefaultUnattended();
        // Both profiles are never null at this point, because of the two lines above.
        foreach (var profile in new[] { data.Attended, data.Unattended })
        {
            profile.Seconds = Math.Clamp(profile.Seconds, 0, MaxSeconds);
            var kinds = new Dictionary<string, TimedConfirmRule>(StringComparer.OrdinalIgnoreCase);
            if (profile.Kinds is not null)
                foreach (var (key, rule) in profile.Kinds)
                {
                    // "systemrestart" is not in AllKinds, so a rule under that key is dropped
                    // here.
                    if (rule is null || !IsKnownKey(key))
                        continue;
                    if (rule.Seconds is { } s)
                        rule.Seconds = Math.Clamp(s, 0, MaxSeconds);
                    if (rule.Seconds is null && rule.Choice is null)
                        continue; // 둘 다 null 인 규칙은 빈 칸 역할 조차 못 한다 — 버린다
                    // Keys are lower-cased so the saved file always uses KindKey spelling.
                    kinds[key.ToLowerInvariant()] = rule;
                }
            profile.Kinds = kinds;
        }
    }

    /// <summary>
    /// Compares each key against the KindKey of every entry in AllKinds.
    /// </summary>
    private static bool IsKnownKey(string key) => AllKinds.Any(kind => KindKey(kind).Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// failed 는 "못 읽어서 기본값을 돌려줌"이다 — Update 는 이때 저장하지 않는다(읽기 실패로
    /// 기본값을 덮어 설정을 잃지 않게). 확인된 파일 없음(Exists=false)은 실패가 아니라 기본값과 같다.
    /// </summary>
    private static TimedConfirmSettingsData LoadFromDisk(string path, out bool failed)
    {
        failed = false;
        var read = SharedSettingsFile.Read(path);
        if (read.Failed)
        {
            // Only a failed read is a failure. Empty or malformed content returns defaults with
            // failed false, so Update may overwrite it.
            failed = true;
            return new TimedConfirmSettingsData();
        }

        if (string.IsNullOrWhiteSpace(read.Text))
            return new TimedConfirmSettingsData();

        try
        {
            return FromJson(read.Text);
        }
        catch (JsonException e)
        {
            DiagLog.Warn("TimedConfirm", "설정 파일이 깨져 기본값을 씁니다: " + e.Message);
            return new TimedConfirmSettingsData();
        }
    }

    /// <summary>
    /// Clears the cache so the next Load reads the file again.
    /// </summary>
    internal static void ResetCacheForTest()
    {
        lock (Lock)
        {
            _cached = null;
            _cachedStamp = null;
        }
    }

    /// <summary>설정 파일이 다루는 결정의 성격.</summary>
    public static IReadOnlyList<TimedConfirmKind> AllKinds { get; } =
    [
        TimedConfirmKind.General,
        TimedConfirmKind.Elevation,
        TimedConfirmKind.Install,
        TimedConfirmKind.RestartShutdown,
        TimedConfirmKind.Update,
        TimedConfirmKind.Delete,
    ];
}
