using System.Windows;
using DorraTra.Platform.I18n;
using DorraTra.Platform.Settings;

namespace DorraTra.UI.Controls;

/// <summary>
/// The "🔔 … Notification sound" hairline run — a toggle over
/// <see cref="SoundFeedbackSettings"/> ("🎵 Sound feedback" on macOS, which never owned a
/// "Notification sound" toggle — same key, same 1/0 storage). Drop in a settings card.
/// Plain sound toggles flip immediately; <see cref="Deferred"/> hosts (the 2026 Today group
/// — its app-reload summary waits for Apply/OK) raise <see cref="Changed"/> instead and let
/// the host persist on commit.
/// </summary>
public class FlowSoundFeedbackToggle : System.Windows.Controls.UserControl
{
    private readonly FlowCheckBox _checkBox;
    /// <summary>True while IsOn is mirroring a host model, so round-trips stay silent.</summary>
    private bool _syncing;

    public FlowSoundFeedbackToggle()
    {
        // Seeded from stored settings at construction; a host in Deferred mode should overwrite it
        // through IsOn.
        _checkBox = new FlowCheckBox
        {
            IsChecked = SoundFeedbackSettings.IsEnabled(),
        };
        _checkBox.SetBinding(System.Windows.Controls.ContentControl.ContentProperty,
            new System.Windows.Data.Binding("[Settings_NotificationSound]")
            {
                Source = LocalizedStrings.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay,
            });
        _checkBox.SetBinding(System.Windows.Controls.ToolTipService.ToolTipProperty,
            new System.Windows.Data.Binding("[Settings_NotificationSoundTooltip]")
            {
                Source = LocalizedStrings.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay,
            });
        _checkBox.Checked += (_, _) => OnToggled(true);
        _checkBox.Unchecked += (_, _) => OnToggled(false);
        Content = _checkBox;
    }

    private void OnToggled(bool on)
    {
        // Programmatic IsOn writes also raise Checked and Unchecked, so this guard keeps them from
        // persisting or raising Changed.
        if (_syncing) return;
        if (Deferred)
            Changed?.Invoke(this, on);   // host owns persistence now
        else
            SoundFeedbackSettings.SetEnabled(on);
    }

    /// <summary>Host-owned mode: the toggle raises <see cref="Changed"/> (the host persists
    /// on Save/Apply/OK) instead of writing <see cref="SoundFeedbackSettings"/> on flip —
    /// 2026 Today pairs it with its app-reload summary.</summary>
    public bool Deferred { get; set; }

    public bool IsOn
    {
        get => _checkBox.IsChecked == true;
        set
        {
            // The try/finally resets the flag even if a handler throws, otherwise every later user
            // flip would be ignored.
            _syncing = true;
            try { _checkBox.IsChecked = value; }
            finally { _syncing = false; }
        }
    }

    /// <summary>User flip in <see cref="Deferred"/> mode, raised with the new value so the
    /// host can persist on commit.</summary>
    public event System.EventHandler<bool>? Changed;
}
