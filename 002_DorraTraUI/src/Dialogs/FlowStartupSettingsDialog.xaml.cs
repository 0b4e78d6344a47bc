using System;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Dialogs;

/// <summary>시작 시 동작 설정 창. 본체: <see cref="DorraTra.UI.Controls.FlowStartupSettingsPanel"/>
/// — 창이 뜨면 전달받은 옵션으로 구성한다.</summary>
public partial class FlowStartupSettingsDialog : FlowWindow
{
    public FlowStartupSettingsDialog(FlowStartupSettingsOptions options)
    {
        // A null check runs before InitializeComponent, so a bad call fails before any window
        // resources are created.
        ArgumentNullException.ThrowIfNull(options);
        InitializeComponent();
        // Configure runs on Loaded, not in the constructor, so the panel's template and resources
        // exist by the time it is filled.
        Loaded += (_, _) => SettingsPanel.Configure(options);
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();
}
