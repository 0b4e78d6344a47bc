using Microsoft.Win32;

namespace DorraTra.Platform.Shell;

/// <summary>Uninstall 키 하나(값이 없거나 문자열이 아니면 null).</summary>
public sealed record UninstallEntry(
    string KeyName,
    string? DisplayName,
    string? DisplayVersion,
    string? InstallLocation,
    string? UninstallString,
    string? QuietUninstallString,
    string? DisplayIcon,
    string? Publisher,
    RegistryHive Hive,
    RegistryView View);
