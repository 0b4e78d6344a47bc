/*
 * Requests a Windows restart through shutdown.exe and keeps a list of named checks that each
 * report whether a restart is pending. The list starts with one entry, and callers add more with
 * RegisterPendingSource and remove them by disposing the returned handle; every access to it goes
 * through SourcesLock. Launcher can be replaced to change how the shutdown command is run.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using DorraTra.Core.Logging;
using DorraTra.Core.Process;
using DorraTra.Platform.Elevation;

namespace DorraTra.Platform.Shell;

public static class WindowsRestart
{
	public static IReadOnlyList<string> KnownSources
	{
		get
		{
			lock (SourcesLock)
			{
				return Sources.Select(s => s.Name).ToArray();
			}
		}
	}

	public static IDisposable RegisterPendingSource(string name, Func<bool> isPending)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		ArgumentNullException.ThrowIfNull(isPending);
		var entry = (name, isPending);
		lock (SourcesLock)
		{
			Sources.Add(entry);
		}
		// Removal matches the stored tuple by name and delegate, and Unregister runs it at most
		// once.
		return new Unregister(() =>
		{
			lock (SourcesLock)
			{
				Sources.Remove(entry);
			}
		});
	}

	public static Func<string, bool> Launcher { get; set; } = LaunchShutdown;

	public static bool TryRequest(int delaySeconds, string comment, out string? error)
	{
		// Quotes and control characters are dropped and the text is capped at 500 characters, so
		// the comment cannot end the quoted /c argument early.
		string safeComment = new((comment ?? "").Where(c => c != '"' && !char.IsControl(c)).Take(500).ToArray());
		// The delay is clamped to 0–600 seconds, so 900 becomes 600 and -5 becomes 0.
		string args = $"/r /t {Math.Clamp(delaySeconds, 0, 600)} /c \"{safeComment}\"";
		try
		{
			if (Launcher(args))
			{
				DiagLog.Info("Restart", "Windows 다시 시작 요청: " + args);
				error = null;
				return true;
			}
			// A Launcher that returns false gives the executable name as the error text.
			error = "shutdown.exe";
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
		{
			error = ex.Message;
		}
		DiagLog.Warn("Restart", "Windows 다시 시작 요청 실패: " + error);
		return false;
	}

	private static readonly object SourcesLock = new();
	private static readonly List<(string Name, Func<bool> IsPending)> Sources =
	[
		("dokan", DokanDriver.IsRebootPending),
	];

	private sealed class Unregister(Action undo) : IDisposable
	{
		private Action? _undo = undo;
		public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
	}

	private static bool LaunchShutdown(string args)
	{
		using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SystemExecutable.Resolve("shutdown.exe"), args)
		{
			CreateNoWindow = true,
			UseShellExecute = false,
		});
		// Success means only that the process started; its exit code is not awaited.
		return process is not null;
	}
}
