/*
 * A contract between the settings shell and an application, built almost entirely from default
 * interface members so an application overrides only what it needs. By default there are no
 * pending changes, and save, revert, fill-defaults and the saved and reset callbacks do nothing.
 * Theme and toast sound go straight to ThemeManager and FlowToastHost. Every extra-panel factory,
 * option factory and optional callback returns null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DorraTra.Platform.Settings;
using DorraTra.UI.Dialogs;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    public interface IFlowSettingsShellHost
    {
        string AppName { get; }

        // ── 묶음 저장 ──
        bool HasPendingChanges => false;
        string? ValidationError => null;
        void SaveSettings() { }
        void RevertSettings() { }
        void FillDefaultSettings() { }
        void OnSettingsSaved() { }

        // ── 일반: 모양 ──
        bool ShowTheme => true;
        bool ShowLanguage => true;
        /// <summary>
        /// The default setter ignores the value, so reads keep coming from ThemeManager.Current,
        /// falling back to Dark when there is no current manager.
        /// </summary>
        AppTheme Theme
        {
            get => ThemeManager.Current?.CurrentPreference ?? AppTheme.Dark;
            set { }
        }
        void ApplyTheme(AppTheme theme) => ThemeManager.Current?.ApplyTheme(theme);
        /// <summary>
        /// By default this is shown only when FlowSettingsShell.IsStationProcess is true.
        /// </summary>
        bool ShowTimedConfirm => FlowSettingsShell.IsStationProcess;
        System.Windows.FrameworkElement? CreateGeneralExtra() => null;
        FlowStartupSettingsOptions? CreateStartupOptions() => null;
        System.Windows.FrameworkElement? CreateStartupExtra() => null;

        // ── 알림 ──
        bool ShowNotifications => true;
        bool ToastSound
        {
            get => FlowToastHost.PlaySounds;
            // The default setter updates both the static FlowToastHost flag and
            // ToastSoundSettings.
            set { FlowToastHost.PlaySounds = value; ToastSoundSettings.SetEnabled(value); }
        }
        System.Windows.FrameworkElement? CreateNotificationsExtra() => null;

        // ── 업데이트 ──
        System.Func<Task>? CheckForUpdate => null;
        FlowUpdatePanelOptions? CreateUpdatePanelOptions() => null;

        // ── 계정 ──
        System.Windows.FrameworkElement? CreateAccountSection() => null;

        // ── 단축키 ──
        System.Collections.Generic.IEnumerable<FlowShortcutSection>? GetShortcuts() => null;

        System.Windows.FrameworkElement? CreateShortcutEditor() => null;

        // ── 초기화 ──
        public Func<DorraTra.UI.Services.FlowResetOutcome>? SettingsReset => null;
        bool ShowLayoutReset => true;
        string? ResetKeptExtra => null;
        System.Func<bool>? Restart => null;
        void OnSettingsReset(DorraTra.UI.Services.FlowResetOutcome outcome) { }
        System.Windows.FrameworkElement? CreateResetExtra() => null;

        // ── 정보 ──
        string? AboutVersion => null;
        string? AboutDescription => null;
        System.Collections.Generic.IEnumerable<FlowAboutDetail>? AboutDetails => null;
        System.Collections.Generic.IEnumerable<FlowAboutLink>? AboutLinks => null;
        FrameworkElement? CreateAboutExtra() => null;
    }
}
