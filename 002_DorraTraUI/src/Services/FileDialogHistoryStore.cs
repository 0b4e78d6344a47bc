using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

/// <summary>
/// 파일 대화상자(<see cref="FileDialogs"/>) 폴더 기억 둘 — 종류별 마지막 위치 기억 <see cref="FileDialogHistoryData.Folders"/> 와 전 경로를 가로지르는 "마지막에 연 곳"
/// <see cref="FileDialogHistoryData.LastAny"/>. 저장·읽기는 <see cref="JsonFileStore{T}"/> 에 맡기고,
/// 저장 실패는 로그만 남긴다(기록이 파일 열기·저장을 막지 않게).
/// </summary>
internal sealed class FileDialogHistoryStore
{
    private const string LogArea = "FileDialogHistory";

    private readonly JsonFileStore<FileDialogHistoryData> _store;

    internal FileDialogHistoryStore(string path)
    {
        _store = new JsonFileStore<FileDialogHistoryData>(path, null);
    }

    internal string FilePath => _store.FilePath;

    internal bool Enabled
    {
        get => _store.Load().Enabled;
        set
        {
            try
            {
                _store.Update(d => { d.Enabled = value; return d; });
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                DiagLog.Warn(LogArea, $"켜짐/꺼짐 저장 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
            }
        }
    }

    internal void Clear()
    {
        try
        {
            _store.Update(d => { d.Folders.Clear(); d.LastAny = null; return d; });
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DiagLog.Warn(LogArea, $"기록 지우기 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
        }
    }

    /// <summary>
    /// 호출자가 직접 지정한 안정 식별자(HistoryKey)로 만드는 키 — 창 제목이 현재 작업을 반영해 바뀌어도
    /// 기억이 창마다 사라지지 않게 식별자가 우선한다. 제목 규칙 키(<see cref="BuildKey"/>)와 충돌하지 않도록 접두가 다르다.
    /// </summary>
    internal static string ExplicitKey(string historyKey) =>
        Normalize("k|" + historyKey.Trim());

    /// <summary>
    /// 키 규칙: 앱이 명시한 안정 식별자가 있으면(<see cref="ExplicitKey"/>) 그것을 쓰고,
    /// 없으면 종류 + 호출자 제목 + 필터로 만든다.
    /// </summary>
    internal static string BuildKey(FileDialogKind kind, string? historyKey, string? callerTitle, string? filter)
    {
        if (!string.IsNullOrWhiteSpace(historyKey))
        {
            return ExplicitKey(historyKey);
        }
        var prefix = kind switch
        {
            FileDialogKind.Save => "save",
            FileDialogKind.Folder => "folder",
            _ => "open"
        };
        // A null title or filter becomes an empty segment. A Save dialog with no title and filter
        // "*.txt" gives "save||*.txt". Explicit keys start with "k|", so they never match these.
        return Normalize($"{prefix}|{callerTitle?.Trim()}|{filter?.Trim()}");
    }

    // 대소문자 차이로 따로 쌓이지 않게 소문자로 정규화.
    private static string Normalize(string key) => key.ToLowerInvariant();

    /// <summary>
    /// 같은 키의 기억 폴더(사라졌으면 가장 가까운 상위) — 켜짐일 때만(꺼짐=항상 null). 매핑이 없으면 null.
    /// </summary>
    internal string? GetRemembered(string key)
    {
        var data = _store.Load();
        if (!data.Enabled)
        {
            return null;
        }
        // Unlike Resolve, this never falls back to a parent-less LastAny. It returns only what
        // this key remembered.
        return data.Folders.TryGetValue(key, out var folder) ? ExistingOrNearest(folder) : null;
    }

    /// <summary>
    /// 파일 대화상자 초기 폴더 — 호출자 값이 최우선(<paramref name="callerDirectory"/>, 단 실재해야 함)이고
    /// 없을 때만 기록 단계로 폴백한다. ‘폴더 기억’ 토글 꺼짐 = 기록 폴백 자체를 건너뛴다 — OS 기본 폴더도 호출자가 고를 몫.
    /// 켜짐일 때 단계: ① 같은 키 기억 폴더 → ② 그 기억이 사라졌으면 상위로(<see cref="ExistingOrNearest"/>)
    /// → ③ 그래도 없으면 전 경로를 가로지르는 마지막 선택(<see cref="FileDialogHistoryData.LastAny"/>).
    /// </summary>
    internal string? ResolveInitialDirectory(string key, string? callerDirectory)
        => Resolve(_store.Load(), key, callerDirectory);

    /// <summary>순수 폴백 체인(<see cref="ResolveInitialDirectory"/> 본문) — 저장소 I/O와 분리해 테스트로 직접 건다.</summary>
    internal static string? Resolve(FileDialogHistoryData data, string key, string? callerDirectory)
    {
        // The caller's folder wins even when remembering is off. A caller folder that no longer
        // exists falls through to the history steps instead of being returned.
        if (!string.IsNullOrWhiteSpace(callerDirectory) && SafeDirectoryExists(callerDirectory!))
        {
            return callerDirectory;
        }
        // When off, neither the per-key folder nor LastAny is used. A null result leaves the start
        // folder to the caller.
        if (!data.Enabled)
        {
            return null;
        }
        // A remembered folder whose whole parent chain is gone, up to the drive root, falls
        // through to LastAny.
        if (data.Folders.TryGetValue(key, out var folder))
        {
            var near = ExistingOrNearest(folder);
            if (near != null)
            {
                return near;
            }
        }
        var last = data.LastAny;
        return last == null ? null : ExistingOrNearest(last);
    }

    /// <summary>
    /// 완료 후 선택(첫 파일/폴더) → 폴더 기억 + 마지막에 연 곳. 취소는 호출자가 막는다.
    /// 기록 단위 실패(잠금·네트워크 경로 쓰기 거부)는 대화상자를 막지 않는다.
    /// </summary>
    internal void Remember(string key, FileDialogKind kind, string selectedPath)
    {
        var folder = FolderOf(kind, selectedPath);
        if (folder == null)
        {
            return;
        }
        try
        {
            // The Enabled check here skips the write entirely when remembering is off. The check
            // inside Update repeats it, so a toggle that flips in between still wins.
            if (!_store.Load().Enabled)
            {
                return; // 꺼짐 = 기록에 남기지 않는다.
            }
            _store.Update(d =>
            {
                if (!d.Enabled)
                {
                    return d; // 읽기와 갱신 사이에 꺼진 경우.
                }
                d.Folders[key] = folder;
                d.LastAny = folder;
                return d;
            });
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DiagLog.Warn(LogArea, $"마지막 위치 저장 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
        }
    }

    // ── 파일 탐색기 보기 상태 ──
    // 보기 방식/창 구획/너비/확장자·숨김 항목 표시/폴더별 보기를 창을 가로질러 공유한다.

    internal FlowFileExplorerViewState LoadExplorerState()
    {
        try
        {
            return ToState(_store.Load().Explorer);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DiagLog.Warn(LogArea, $"보기 상태 읽기 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
            // On a read failure, defaults are returned so the explorer still opens.
            return new FlowFileExplorerViewState();
        }
    }

    internal void SaveExplorerState(FlowFileExplorerViewState state)
    {
        var explorer = FromState(state);
        try
        {
            _store.Update(d => { d.Explorer = explorer; return d; });
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DiagLog.Warn(LogArea, $"보기 상태 저장 실패({ex.GetType().Name}): {ex.Message} — {FilePath}");
        }
    }

    /// <summary>저장 형식 → 보기 상태. 저장값은 신뢰하지 않고 경계에서 복원한다 — 범위 밖 int는 기본으로.</summary>
    internal static FlowFileExplorerViewState ToState(ExplorerViewData? d)
    {
        var s = new FlowFileExplorerViewState();
        if (d == null)
        {
            return s;
        }

        // Out-of-range ints from the file are rejected and keep the default of a new state rather
        // than being cast into undefined enum values.
        if (Enum.IsDefined(typeof(FlowFileExplorerView), d.View))
        {
            s.View = (FlowFileExplorerView)d.View;
        }
        if (Enum.IsDefined(typeof(FlowFileExplorerPane), d.Pane))
        {
            s.Pane = (FlowFileExplorerPane)d.Pane;
        }
        // NaN/Infinity = 비정상 값 — Clamp가 NaN을 못 막아(항상 NaN 반환) MaxWidth 배선이 예외를 던진다(크래시 경로).
        s.PaneWidth = double.IsFinite(d.PaneWidth) ? Math.Clamp(d.PaneWidth, 200, 1200) : 320;
        s.ShowFileExtensions = d.ShowExtensions;
        s.ShowHidden = d.ShowHidden;
        // Folders may be null in the stored JSON. At most 200 entries are kept, the same cap
        // FromState writes.
        foreach (var f in d.Folders ?? new List<FolderViewData>())
        {
            // The cap counts accepted entries, so skipped blank or invalid ones do not use it up.
            if (s.FolderViews.Count >= 200)
            {
                break;
            }
            if (!string.IsNullOrWhiteSpace(f.Path) && Enum.IsDefined(typeof(FlowFileExplorerView), f.View))
            {
                s.FolderViews.Add(new FlowFolderViewEntry { Path = f.Path, View = (FlowFileExplorerView)f.View });
            }
        }
        return s;
    }

    /// <summary>
    /// Take(200) mirrors the read-side cap, so the stored list cannot grow without bound.
    /// </summary>
    internal static ExplorerViewData FromState(FlowFileExplorerViewState s) => new()
    {
        View = (int)s.View,
        Pane = (int)s.Pane,
        PaneWidth = s.PaneWidth,
        ShowExtensions = s.ShowFileExtensions,
        ShowHidden = s.ShowHidden,
        Folders = s.FolderViews
            .Take(200)
            .Select(f => new FolderViewData { Path = f.Path, View = (int)f.View })
            .ToList()
    };

    /// <summary>선택 경로 → 기억할 폴더(폴더 선택은 그 폴더, 파일 선택은 상위 폴더)</summary>
    internal static string? FolderOf(FileDialogKind kind, string? selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return null;
        }
        try
        {
            // Relative paths are resolved against the process's current directory, so stored
            // folders are always absolute.
            var full = Path.GetFullPath(selectedPath!);
            if (kind == FileDialogKind.Folder)
            {
                return full;
            }
            var dir = Path.GetDirectoryName(full);
            // The directory name is null only when the full path is itself a root. Nothing is
            // remembered then.
            return string.IsNullOrEmpty(dir) ? null : dir;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            DiagLog.Warn(LogArea, $"경로 해석 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 폴더 또는 가장 가까운 상위(드라이브 루트 전까지) — 삭제된 폴더 기억을 살아 있는 상위로 잇는다.
    /// UNC(<c>\\srv\…</c>)는 상위 이동하지 않는다 — 서버에 닿지 않으면 null.
    /// </summary>
    internal static string? ExistingOrNearest(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        if (SafeDirectoryExists(folder!))
        {
            return folder;
        }
        // Network paths return null at once, so no parent share of an unreachable server is
        // probed.
        if (folder!.StartsWith("\\\\", StringComparison.Ordinal) || folder.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            var root = Path.GetPathRoot(folder);
            // The walk stops before the root, so a drive root is never returned. For example, with
            // "C:\a\b" missing, only "C:\a" is probed and then the result is null.
            for (var cur = Path.GetDirectoryName(folder);
                 !string.IsNullOrEmpty(cur) && !string.Equals(cur, root, StringComparison.OrdinalIgnoreCase);
                 cur = Path.GetDirectoryName(cur))
            {
                if (SafeDirectoryExists(cur!))
                {
                    return cur;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            DiagLog.Warn(LogArea, $"상위 폴더 찾기 실패: {ex.Message}");
        }
        return null;
    }

    private static bool SafeDirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // Any of these errors counts as "does not exist", so the fallback chain moves on
            // instead of throwing.
            return false;
        }
    }
}
