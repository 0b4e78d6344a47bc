/*
 * Lists the programs registered under the Windows Uninstall key, reading the 64-bit and 32-bit
 * views of the machine hive and then the current user's hive. Enumeration is lazy: each root is
 * opened, its subkey names read once, and each subkey turned into an UninstallEntry. Registry
 * errors at any level are logged and that root or subkey is skipped, so callers get a partial list
 * instead of an exception. FindFirst and DisplayNameMatches are helpers for searching that
 * sequence.
 */
using System.ComponentModel;
using System.Security;
using Microsoft.Win32;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Shell;

public static class UninstallRegistry
{
	public const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

	/// <summary>
	/// Order matters: FindFirst returns the first match, so 64-bit machine entries win over 32-bit
	/// ones, and both win over per-user ones.
	/// </summary>
	private static readonly (RegistryHive Hive, RegistryView View)[] AllRoots =
	{
		(RegistryHive.LocalMachine, RegistryView.Registry64),
		(RegistryHive.LocalMachine, RegistryView.Registry32),
		(RegistryHive.CurrentUser, RegistryView.Default),
	};

	public static IEnumerable<UninstallEntry> Enumerate(bool includeCurrentUser = true)
	{
		foreach ((RegistryHive hive, RegistryView view) in AllRoots)
		{
			if (!includeCurrentUser && hive == RegistryHive.CurrentUser)
			{
				continue;
			}
			foreach (UninstallEntry entry in EnumerateRoot(hive, view, UninstallKeyPath))
			{
				yield return entry;
			}
		}
	}

	/// <summary>
	/// Stops reading the registry at the first match because the enumeration is lazy.
	/// </summary>
	public static UninstallEntry? FindFirst(Func<UninstallEntry, bool> predicate, bool includeCurrentUser = true)
	{
		ArgumentNullException.ThrowIfNull(predicate);
		foreach (UninstallEntry entry in Enumerate(includeCurrentUser))
		{
			if (predicate(entry))
			{
				return entry;
			}
		}
		return null;
	}

	/// <summary>
	/// Both filters are optional and combine with AND. Example: name "Flow Cloud Drive" with
	/// contains "cloud" matches; with exact "Flow Drive" it does not. Entries without a DisplayName
	/// never match.
	/// </summary>
	public static bool DisplayNameMatches(UninstallEntry entry, string? exact = null, string? contains = null)
	{
		ArgumentNullException.ThrowIfNull(entry);
		string name = entry.DisplayName;
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}
		if (exact is not null && !string.Equals(name, exact, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		return contains is null || name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// The using declaration in this iterator disposes the root key when enumeration finishes or
	/// the caller stops early.
	/// </summary>
	internal static IEnumerable<UninstallEntry> EnumerateRoot(RegistryHive hive, RegistryView view, string path)
	{
		using RegistryKey? root = TryOpen(hive, view, path);
		if (root is null)
		{
			yield break;
		}
		string[] names;
		try
		{
			names = root.GetSubKeyNames();
		}
		catch (Exception ex) when (IsRegistryFailure(ex))
		{
			DiagLog.Warn("UninstallRegistry", $"{hive}/{view} 하위 키 목록 실패: {ex.Message}");
			yield break;
		}
		foreach (string name in names)
		{
			UninstallEntry? entry = TryRead(root, name, hive, view);
			if (entry is not null)
			{
				yield return entry;
			}
		}
	}

	private static RegistryKey? TryOpen(RegistryHive hive, RegistryView view, string path)
	{
		try
		{
			using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
			// Returns null when the path does not exist; the key is opened read-only, and the base
			// key is released right after.
			return baseKey.OpenSubKey(path);
		}
		catch (Exception ex) when (IsRegistryFailure(ex))
		{
			DiagLog.Warn("UninstallRegistry", $"{hive}/{view} 열기 실패: {ex.Message}");
			return null;
		}
	}

	private static UninstallEntry? TryRead(RegistryKey root, string name, RegistryHive hive, RegistryView view)
	{
		try
		{
			using RegistryKey? sub = root.OpenSubKey(name);
			return sub is null ? null : Read(sub, name, hive, view);
		}
		catch (Exception ex) when (IsRegistryFailure(ex))
		{
			DiagLog.Warn("UninstallRegistry", $"{hive}/{view}\\{name} 읽기 실패: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Values are read with "as string", so a missing value or a non-string value becomes null.
	/// </summary>
	internal static UninstallEntry Read(RegistryKey key, string keyName, RegistryHive hive, RegistryView view)
		=> new(
			keyName,
			key.GetValue("DisplayName") as string,
			key.GetValue("DisplayVersion") as string,
			key.GetValue("InstallLocation") as string,
			key.GetValue("UninstallString") as string,
			key.GetValue("QuietUninstallString") as string,
			key.GetValue("DisplayIcon") as string,
			key.GetValue("Publisher") as string,
			hive, view);

	/// <summary>
	/// Only these exception types are swallowed as skippable; any other exception propagates to the
	/// caller.
	/// </summary>
	private static bool IsRegistryFailure(Exception ex)
		=> ex is SecurityException or UnauthorizedAccessException or IOException
			or ObjectDisposedException or ArgumentException;
}
