using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Settings;

/// <summary>모든 앱이 가진 시작·창 설정(설정 화면의 "시작" 칸이 읽고 쓴다).</summary>
public interface IFlowAppCommonSettings
{
    bool AutoStartEnabled { get; set; }
    bool AutoStartAsAdmin { get; set; }
    bool AutoStartHidden { get; set; }
    bool AlwaysRunAsAdmin { get; set; }
    bool AlwaysStartHidden { get; set; }
    bool MinimizeToTray { get; set; }
}

/// <summary>기본값으로 되돌릴 때의 선택 — 되돌리기 호출이 그대로 넘긴다.</summary>
public sealed class SettingsResetOptions
{
}

/// <summary>
/// 앱 설정 한 벌을 JSON 파일 하나에 둔다. 바꾸기는 파일별 잠금 아래에서 읽기→바꾸기→원자적 쓰기로 하고,
/// 읽지 못한 파일은 덮어쓰지 않는다.
/// </summary>
public sealed class AppSettingsStore<T>(string filePath) where T : class, new()
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string FilePath { get; } = string.IsNullOrWhiteSpace(filePath)
        ? throw new ArgumentException("filePath가 비었습니다.", nameof(filePath))
        : filePath;

    /// <summary>저장된 값. 파일이 없거나 못 읽거나 깨졌으면 기본값(new T()).</summary>
    public T Load() => Read(out _) ?? new T();

    /// <summary>읽은 값에 <paramref name="change"/> 를 적용해 저장한다. 파일을 읽지 못하면 저장하지 않고 false.</summary>
    public bool Update(Action<T> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var ok = false;
        SharedSettingsFile.WithLock(FilePath, () =>
        {
            var current = Read(out var failed);
            if (failed)
            {
                DiagLog.Warn(nameof(AppSettingsStore<T>), "설정 파일을 읽지 못해 저장하지 않음: " + FilePath);
                return;
            }
            current ??= new T();
            change(current);
            Write(current);
            ok = true;
        });
        return ok;
    }

    /// <summary>
    /// 기본값으로 되돌린다.
    /// 되돌린 파일들의 경로 — 파일이 없었으면 빈 목록.
    /// </summary>
    public IReadOnlyList<string> ResetToDefaults(SettingsResetOptions? options = null)
    {
        var reset = new List<string>();
        SharedSettingsFile.WithLock(FilePath, () =>
        {
            if (!File.Exists(FilePath))
                return;
            Write(new T());
            reset.Add(FilePath);
        });
        DiagLog.Info(nameof(AppSettingsStore<T>), $"기본값으로 되돌림({reset.Count}): {FilePath}");
        return reset;
    }

    /// <summary>파일을 읽는다 — 없거나 비었거나 깨졌으면 null, 읽기 자체가 실패하면 null 과 failed.</summary>
    T? Read(out bool failed)
    {
        var r = SharedSettingsFile.Read(FilePath);
        failed = r.Failed;
        if (failed || string.IsNullOrWhiteSpace(r.Text))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(r.Text, Json);
        }
        catch (JsonException ex)
        {
            DiagLog.Warn(nameof(AppSettingsStore<T>), $"설정 파일이 깨져 기본값을 씀({FilePath}): {ex.Message}");
            return null;
        }
    }

    void Write(T value)
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(value, Json));
    }
}
