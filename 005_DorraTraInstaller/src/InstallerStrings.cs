namespace DorraTra.Installer;

/// <summary>
/// Texts of the installer window, in the order <see cref="InstallerWindow"/> builds its default.
/// <see cref="Eta"/> takes the percent and the time left; <see cref="EtaUnknown"/> the percent.
/// </summary>
public sealed record InstallerStrings(string VersionPrefix, string Install, string Cancel, string Close, string Retry,
    string Cancelling, string ShowLog, string HideLog, string Eta, string EtaUnknown, string EtaDone,
    string CancelConfirmTitle, string CancelConfirmText);
