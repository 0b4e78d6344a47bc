namespace DorraTra.Core.IO;

public sealed partial class DebouncedFileWatcher
{
    /// <summary>
    /// 감시자를 새로 만들어 처리기를 붙이고 켠다. 성공하면 <c>_watcher</c> 에 둔다. 못 열면(폴더 없음, 감시 한도 등)
    /// <c>false</c> 와 이유 — 호출부가 다시 여는 일정을 건다.
    /// </summary>
    private bool TryStartWatcher(out string error)
    {
        FileSystemWatcher? w = null;
        try
        {
            w = new FileSystemWatcher(_directory, _filter)
            {
                IncludeSubdirectories = _includeSubdirectories,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            w.Changed += OnFsEvent;
            w.Created += OnFsEvent;
            w.Deleted += OnFsEvent;
            w.Renamed += OnFsRenamed;
            w.Error += OnFsError;
            w.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            DisposeWatcher(w);
            error = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }

        lock (_sync)
        {
            if (!_disposed && _watcher is null)
            {
                _watcher = w;
                error = "";
                return true;
            }
        }
        // 그사이 닫혔거나 다른 감시자가 붙었다 — 새로 만든 것은 버린다.
        DisposeWatcher(w);
        error = "닫혔거나 이미 감시 중";
        return false;
    }
}
