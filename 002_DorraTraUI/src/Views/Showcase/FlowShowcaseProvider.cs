using System.Globalization;
using System.IO;
using System.Windows;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// One sandbox the workbench hands a sample: a private folder plus owned disposables. The whole
/// folder goes away on <see cref="Dispose"/>, so there is no second cleanup code path to drift.
/// </summary>
public sealed class FlowShowcaseSandbox : IDisposable
{
    /// <summary>
    /// Cleanup delegates and owned disposables share this list, so both run in one reverse pass in
    /// registration order.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    /// <param name="root">Explicit sandbox root, or null for a fresh process-scoped folder under %TEMP%.</param>
    public FlowShowcaseSandbox(string? root = null)
    {
        // Process-scoped name: two workbench instances (or two test runs) never share a folder.
        Root = root ?? Path.Combine(Path.GetTempPath(), "FlowShowcase",
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
        // CreateDirectory is a no-op on an existing folder, so an explicit root that already
        // exists is reused, and Dispose deletes it along with everything in it.
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>A named subfolder, created on demand.</summary>
    public string Dir(string name)
    {
        var d = Path.Combine(Root, name);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A file path inside <see cref="Dir"/>. The file is NOT created.</summary>
    public string File(string folder, string fileName) => Path.Combine(Dir(folder), fileName);

    /// <summary>Takes ownership of a disposable; disposed in reverse order on <see cref="Dispose"/>.</summary>
    public T Own<T>(T item) where T : IDisposable
    {
        _owned.Add(item);
        return item;
    }

    /// <summary>Registers a cleanup delegate that's neither a file to delete nor an IDisposable (e.g. restoring a setting).</summary>
    public void OnDispose(Action cleanup) => _owned.Add(new CleanupAction(cleanup));

    public void Dispose()
    {
        // Reverse order lets a later item that depends on an earlier one be torn down first.
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            try { _owned[i].Dispose(); }
            catch (Exception ex) { DiagLog.Warn("Showcase", $"sample dispose failed: {ex.Message}"); } // one bad dispose never strands the rest
        }
        // Clearing makes a second Dispose skip the items already disposed; only the folder delete
        // runs again.
        _owned.Clear();
        try
        {
            // Recursive delete removes every file a sample wrote, so samples need no per-file
            // cleanup.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("Showcase", $"sandbox folder not removed (will be left in %TEMP%): {Root} — {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps an Action so it sits in the same ordered list as real disposables.
    /// </summary>
    private sealed class CleanupAction(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>
/// One catalog entry — the dev workbench's left-nav row.
/// </summary>
public sealed record FlowShowcaseSample(string Title, string Note, Func<FlowShowcaseSandbox, FrameworkElement> Create, double Height = 900);
