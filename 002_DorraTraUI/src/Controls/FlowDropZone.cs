/*
 * WPF control that accepts files dropped from the OS and raises the bubbling FilesDropped event
 * with those it keeps. It keeps existing directories and existing files whose extension is in
 * AcceptedExtensions. Drag enter and drag over run the same filter as the drop, so the cursor
 * shows Copy only when a drop would deliver something. IsDragOver turns on at an acceptable drag
 * enter and turns off on leave or drop. When AllowMultiple is false, only the first kept path is
 * delivered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Drag-and-drop target. Accepts OS file drops and
/// filters them against <see cref="AcceptedExtensions"/> (a comma-separated list such as
/// <c>.exe,.msi</c>). Raises <see cref="FilesDropped"/> with the accepted paths.
/// </summary>
public class FlowDropZone : Control
{
    /// <summary>
    /// Defaults to the Strings.DragFilesHere resource.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowDropZone),
            new PropertyMetadata(Strings.DragFilesHere));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(FlowDropZone),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowDropZone),
            new PropertyMetadata(null));

    /// <summary>
    /// Entries must include the leading dot because Path.GetExtension returns ".exe", not "exe".
    /// With ".exe,.msi", "setup.EXE" matches because the comparison ignores case, while an entry of
    /// "exe" would match nothing.
    /// </summary>
    public static readonly DependencyProperty AcceptedExtensionsProperty =
        DependencyProperty.Register(nameof(AcceptedExtensions), typeof(string), typeof(FlowDropZone),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to true. When false, OnDrop trims the delivered list to its first path.
    /// </summary>
    public static readonly DependencyProperty AllowMultipleProperty =
        DependencyProperty.Register(nameof(AllowMultiple), typeof(bool), typeof(FlowDropZone),
            new PropertyMetadata(true));

    /// <summary>
    /// Registered read-only, so outside code can read IsDragOver but only this control can set it.
    /// </summary>
    private static readonly DependencyPropertyKey IsDragOverPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsDragOver), typeof(bool), typeof(FlowDropZone),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDragOverProperty = IsDragOverPropertyKey.DependencyProperty;

    /// <summary>
    /// Bubbles, so ancestors of the drop zone can handle drops as well.
    /// </summary>
    public static readonly RoutedEvent FilesDroppedEvent = EventManager.RegisterRoutedEvent(
        nameof(FilesDropped), RoutingStrategy.Bubble, typeof(EventHandler<FlowDropZoneFilesEventArgs>), typeof(FlowDropZone));

    static FlowDropZone()
    {
        // Points the default style lookup at this type so its own theme style is applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDropZone),
            new FrameworkPropertyMetadata(typeof(FlowDropZone)));
    }

    public FlowDropZone()
    {
        // Without AllowDrop the element receives no drag or drop events at all.
        AllowDrop = true;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string AcceptedExtensions
    {
        get => (string)GetValue(AcceptedExtensionsProperty);
        set => SetValue(AcceptedExtensionsProperty, value);
    }

    public bool AllowMultiple
    {
        get => (bool)GetValue(AllowMultipleProperty);
        set => SetValue(AllowMultipleProperty, value);
    }

    public bool IsDragOver
    {
        get => (bool)GetValue(IsDragOverProperty);
        private set => SetValue(IsDragOverPropertyKey, value);
    }

    public event EventHandler<FlowDropZoneFilesEventArgs>? FilesDropped
    {
        add => AddHandler(FilesDroppedEvent, value);
        remove => RemoveHandler(FilesDroppedEvent, value);
    }

    /// <summary>
    /// Handles OnDragEnter.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only the yes/no answer matters here, so the filtered list is discarded.
        if (TryGetAcceptableFiles(e, out _))
        {
            IsDragOver = true;
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }

        // Marked handled so the Effects chosen here are the ones reported for this element.
        e.Handled = true;
    }

    /// <summary>
    /// Handles OnDragOver.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // The filter runs again on every drag-over event, and Effects is set each time.
        e.Effects = TryGetAcceptableFiles(e, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Handles OnDragLeave.
    /// </summary>
    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        // Cleared unconditionally, even if the enter check had rejected the drag and never set the
        // flag.
        IsDragOver = false;
    }

    /// <summary>
    /// Handles OnDrop.
    /// </summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        IsDragOver = false;

        // When nothing survives the filter, no event is raised and the drop stays unhandled.
        if (!TryGetAcceptableFiles(e, out var files) || files.Count == 0)
        {
            return;
        }

        // Dropping a.exe and b.exe with AllowMultiple false delivers only a.exe, following the
        // order of the drop data.
        var delivered = AllowMultiple ? files : new List<string> { files[0] };
        RaiseEvent(new FlowDropZoneFilesEventArgs(FilesDroppedEvent, this, delivered));
        e.Handled = true;
    }

    /// <summary>
    /// Fills files with the kept paths and returns true only when at least one path survives.
    /// Directories bypass the extension filter. Paths that exist neither as a directory nor as a
    /// file are skipped.
    /// </summary>
    private bool TryGetAcceptableFiles(DragEventArgs e, out List<string> files)
    {
        files = new List<string>();
        // Drags that carry no file list, such as plain text, are rejected here.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0)
        {
            return false;
        }

        var accepted = ParseAccepted();
        foreach (var path in dropped)
        {
            // Folders are kept whatever AcceptedExtensions says.
            if (Directory.Exists(path))
            {
                files.Add(path);
                continue;
            }

            if (!File.Exists(path))
            {
                continue;
            }

            // An empty filter accepts every existing file.
            if (accepted.Count == 0)
            {
                files.Add(path);
                continue;
            }

            // For "archive.tar.gz" this yields ".gz". For a file with no extension it yields "",
            // which never matches because empty entries are removed when the list is parsed.
            var extension = Path.GetExtension(path);
            if (accepted.Contains(extension))
            {
                files.Add(path);
            }
        }

        return files.Count > 0;
    }

    /// <summary>
    /// Re-parsed on every call, so changes to AcceptedExtensions take effect on the next drag
    /// event. " .exe , .MSI " becomes {".exe", ".MSI"}, compared case-insensitively.
    /// </summary>
    private HashSet<string> ParseAccepted()
    {
        var raw = AcceptedExtensions ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return new HashSet<string>(
            raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Arguments for <see cref="FlowDropZone.FilesDropped"/>.
/// </summary>
public sealed class FlowDropZoneFilesEventArgs(RoutedEvent routedEvent, object source, IReadOnlyList<string> files)
    : RoutedEventArgs(routedEvent, source)
{
    /// <summary>
    /// The paths delivered by OnDrop, already filtered and trimmed by AllowMultiple.
    /// </summary>
    public IReadOnlyList<string> Files { get; } = files;
}
