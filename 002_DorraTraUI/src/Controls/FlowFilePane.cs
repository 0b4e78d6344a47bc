/*
 * Bindable item models for the file pane. ShortcutEntry is a labelled path with an icon. FileEntry
 * describes one listed file or folder, with an immutable path, size and date, derived display
 * strings, and a shell type name cached on first read. Both types raise PropertyChanged only when
 * Icon changes, so icons can be assigned after the entries are bound.
 */
using System.IO;
using System.Windows.Media;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

public sealed class ShortcutEntry : System.ComponentModel.INotifyPropertyChanged
{
    private ImageSource? _icon;

    public string Label { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public ImageSource? Icon
    {
        get => _icon;
        set
        {
            // Assigning the same image instance again raises no notification.
            if (ReferenceEquals(_icon, value))
            {
                return;
            }

            _icon = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Icon)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

public class FileEntry : System.ComponentModel.INotifyPropertyChanged
{
    private ImageSource? _icon;
    private string? _typeName;

    public FileEntry(string fullPath, bool isDirectory, long size, DateTime lastModified)
    {
        FullPath = fullPath;
        // Root paths (drive "C:\", UNC, "\\wsl.localhost") have no file component.
        Name = System.IO.Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(Name))
        {
            Name = fullPath;
        }

        IsDirectory = isDirectory;
        Size = size;
        LastModified = lastModified;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public DateTime LastModified { get; }

    /// <summary>
    /// "report.PDF" gives "PDF", shown as TypeDisplay after upper-casing; folders report "folder".
    /// </summary>
    public string Extension => IsDirectory ? "folder" : System.IO.Path.GetExtension(Name).TrimStart('.');
    public ImageSource? Icon
    {
        get => _icon;
        set
        {
            if (ReferenceEquals(_icon, value))
            {
                return;
            }

            _icon = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Icon)));
        }
    }

    /// <summary>Name with the trailing extension stripped when the shell hides it.</summary>
    public string NameWithoutExtension
    {
        get
        {
            // Names such as ".gitignore" stay whole, since stripping their only "extension" would
            // leave an empty name.
            if (IsDirectory || Name.StartsWith('.') || !ShellPropertyReader.HidesExtension(System.IO.Path.GetExtension(Name)))
            {
                return Name;
            }

            return System.IO.Path.GetFileNameWithoutExtension(Name);
        }
    }

    /// <summary>
    /// Asks the shell once, stores the answer in _typeName and reuses it; folders always report an
    /// empty type.
    /// </summary>
    public string TypeName => IsDirectory ? string.Empty : _typeName ??= ShellPropertyReader.GetTypeName(FullPath, false);

    public override string ToString() => Name;

    public string SizeDisplay => IsDirectory ? "" : FormatSize(Size);
    public string TypeDisplay => IsDirectory ? string.Empty : Extension.ToUpperInvariant();
    /// <summary>
    /// Formatted with the invariant culture and no DateTime.MinValue check, so an unknown date
    /// still prints.
    /// </summary>
    public string ModifiedDisplay => LastModified.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    private static string FormatSize(long bytes) => DorraTra.UI.Controls.FlowDialogHelpers.FormatBytes(bytes);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
