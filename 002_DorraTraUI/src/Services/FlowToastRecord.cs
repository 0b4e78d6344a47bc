/*
 * Describes one toast notification for display in a list: its type, title, message and UTC time. A
 * read flag raises PropertyChanged so bindings can update, and the type also yields a colour and
 * an icon. FlowToastAction pairs a button label with the callback it runs.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

public sealed class FlowToastRecord : INotifyPropertyChanged
{
    public Guid Id { get; } = Guid.NewGuid();

    public FlowToastType Type { get; init; }

    public string Title { get; init; } = "";

    public string Message { get; init; } = "";

    public DateTime TimeUtc { get; init; } = DateTime.UtcNow;

    private bool _isRead;

    public bool IsRead
    {
        get => _isRead;
        set
        {
            // Assigning the current value raises no PropertyChanged.
            if (_isRead == value) return;
            _isRead = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRead)));
        }
    }

    /// <summary>
    /// Computed on every read from TimeUtc through KstClock.ToKst; no change notification is raised
    /// for it.
    /// </summary>
    public string TimeDisplay =>
        DorraTra.Core.Time.KstClock.ToKst(TimeUtc).ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Any type other than Success, Warning and Error falls back to blue here and to the info icon
    /// below.
    /// </summary>
    public FlowAreaHue LevelHue => Type switch
    {
        FlowToastType.Success => FlowAreaHue.Green,
        FlowToastType.Warning => FlowAreaHue.Amber,
        FlowToastType.Error => FlowAreaHue.Rose,
        _ => FlowAreaHue.Blue,
    };

    public Geometry LevelGeometry => Type switch
    {
        FlowToastType.Success => FlowIcons.Success,
        FlowToastType.Warning => FlowIcons.Warning,
        FlowToastType.Error => FlowIcons.Error,
        _ => FlowIcons.Info,
    };
}

public sealed class FlowToastAction(string label, Action callback)
{
    public string Label { get; } = label ?? throw new ArgumentNullException(nameof(label));

    public Action Callback { get; } = callback ?? throw new ArgumentNullException(nameof(callback));
}
