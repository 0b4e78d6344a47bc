using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.Platform.Settings;
using static System.Windows.Application;

namespace DorraTra.Platform.Hotkey;

/// <summary>
/// 하나의 FlowApp 안에서 글로벌 단축키를 등록·해제하고, 모든 FlowApp 이 공유하는 등록부
/// (%LocalAppData%\DorraTra\global-hotkeys.json)에 등록 결과를 알리는 팩토리.
/// 단축키는 시스템 단일 클레임(RegisterHotKey)이라 형제 FlowApp 이 같은 조합을 원하면
/// 충돌을 미리 알아차리도록 등록부를 함께 읽는다.
///
/// 사용법 (이 FlowApp 의 App/루트당 한 번):
/// <code>
/// FlowGlobalHotkeys.Initialize("입콜");   // 등록부/로그의 표시 이름
///
/// FlowGlobalHotkeys.Instance.Register(
///     id: "hangup",
///     displayName: "자동 종료",
///     comboText: "Win+H",                  // 빈 문자열 = 미설정(등록만 하고 꺼 둠)
///     enabled: true,
///     callback: () => HangupRequested = true);
///
/// // 설정 UI 에서 조합이 바뀌면:
/// var st = FlowGlobalHotkeys.Instance.Rebind("hangup", comboBox.Code, enabledBox.IsChecked == true);
/// // st.State != Registered 면 오류 배지를 띄운다.
/// </code>
/// </summary>
public sealed class FlowGlobalHotkeys : IDisposable
{
	const int WM_HOTKEY = 0x0312;
	const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;
	const int HotkeyIdBase = 0x2000;

	static readonly object InstanceLock = new();
	static FlowGlobalHotkeys? _instance;
	static string? _appName;
	internal static string? RegistryPathOverride;

	readonly Dispatcher _dispatcher;
	readonly string _registryPath;
	// id 로 인덱스 (등록 API 용)
	readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
	// HotkeyIdBase+n 네이티브 ID → Entry (WM_HOTKEY 전달 용)
	readonly Dictionary<int, Entry> _byNativeId = [];

	HwndSource? _source;
	int _nextNativeId = HotkeyIdBase;
	bool _disposed;
	bool _registryCleaned = false;

	// 이 인스턴스의 프로세스 정체 — 고아/크래시 행을 PID 재사용 없이 치우기 위함
	readonly int _pid;
	readonly DateTime _processStartUtc;

	sealed class Entry
	{
		public required string Id;
		public required string DisplayName;
		public HotkeyConfig? Combo;
		public bool Enabled;
		public required Action Callback;
		public FlowHotkeyStatus? Status;
		public int NativeId = -1;  // -1 = 미등록
	}

	/// <summary>
	/// 이 FlowApp 의 식별자를 정한다. 등록부의 "app" 값과 다른 FlowApp 이 보여 주는 충돌 표시가 여기서 온다.
	/// 인스턴스가 이미 만들어져 있으면 그 이름도 바꾼다.
	/// </summary>
	public static void Initialize(string appName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(appName);
		lock (InstanceLock)
		{
			_appName = appName.Trim();
			if (_instance is not null)
				_instance.AppName = _appName;
		}
	}

	/// <summary>
	/// 현재 앱의 싱글톤. 다른 스레드에서 불러도 인스턴스는 Dispatcher 스레드에서 만든다.
	/// <see cref="Initialize"/> 를 부르지 않았으면 진입 어셈블리 이름이 식별자가 된다.
	/// </summary>
	public static FlowGlobalHotkeys Instance
	{
		get
		{
			lock (InstanceLock)
			{
				if (_instance is { _disposed: false } inst)
					return inst;
			}

			// 메시지 창(HwndSource)은 Dispatcher 스레드에서 만들어야 한다.
			var dispatcher = Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
			FlowGlobalHotkeys created = dispatcher.CheckAccess()
				? new(ResolveAppName(), dispatcher, RegistryPath)
				: dispatcher.Invoke(() => new FlowGlobalHotkeys(ResolveAppName(), dispatcher, RegistryPath));

			// The instance is built outside the lock because Dispatcher.Invoke under the lock
			// could deadlock with a UI thread that is waiting for the same lock.
			FlowGlobalHotkeys? raced = null;
			lock (InstanceLock)
			{
				if (_instance is { _disposed: false } existing)
				{
					raced = _instance; // 다른 스레드가 먼저 들어왔다 — 새로 만든 것을 버린다
				}
				else
				{
					if (_appName is not null)
						created.AppName = _appName; // Initialize 가 생성보다 늦게 불렸더라도 이름을 맞춘다
					_instance = created;
					return created;
				}
			}
			// The losing instance's HwndSource must be disposed on the dispatcher thread that
			// created it.
			if (dispatcher.CheckAccess())
				created.DiscardUnused();
			else
				dispatcher.BeginInvoke(created.DiscardUnused);
			return raced;
		}
	}

	static string ResolveAppName()
		=> _appName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "FlowApp";

	/// <summary>공유 등록부 경로. 모든 FlowApp 이 같은 파일을 쓴다.</summary>
	public static string RegistryPath
		=> RegistryPathOverride ?? Path.Combine(
			Path.Combine(Environment.GetEnvironmentVariable("FLOWRPA_SUITE_DIR")
				is { Length: > 0 }
				? Path.Combine(Environment.GetEnvironmentVariable("FLOWRPA_SUITE_DIR")!, "DorraTra")
				: Path.Combine(FlowFolders.LocalRoot, "DorraTra")),
			"global-hotkeys.json");

	/// <summary>Ctrl+Alt+Shift 와 주어진 키로 된 기본 조합.</summary>
	public static HotkeyConfig DefaultCombo(Key key)
		=> new(HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift, key);

	/// <summary>이 FlowApp 의 식별자 — <see cref="Initialize"/> 로 정하거나 정하지 않았으면 진입 어셈블리 이름. 등록부와 로그에 들어간다.</summary>
	public string AppName { get; private set; }

	/// <summary>등록·해제·재등록의 결과가 바뀔 때마다 발생한다.</summary>
	public event EventHandler<FlowHotkeyStatus>? StatusChanged;

	internal FlowGlobalHotkeys(string appName, Dispatcher dispatcher, string registryPath)
	{
		AppName = appName;
		_dispatcher = dispatcher;
		_registryPath = registryPath;
		using var proc = Process.GetCurrentProcess();
		_pid = proc.Id;
		// When the start time cannot be read it stays default, and readers then skip the PID-reuse
		// check for this app's rows.
		try { _processStartUtc = proc.StartTime.ToUniversalTime(); }
		catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
		{ DiagLog.Warn(nameof(FlowGlobalHotkeys), $"시작 시각 조회 실패: {ex.Message}"); _processStartUtc = default; }

		// HWND_MESSAGE: 화면에 보이지 않는 메시지 전용 창
		var p = new HwndSourceParameters("FlowGlobalHotkeys") { ParentWindow = new IntPtr(-3), Width = 0, Height = 0, WindowStyle = 0 };
		_source = new HwndSource(p);
		_source.AddHook(WndProc);
	}

	// ---------------------------------------------------------------- 조회

	/// <summary>모든 단축키의 현재 상태.</summary>
	public IReadOnlyList<FlowHotkeyStatus> Statuses
		=> OnUi(() => _entries.Values.Select(e => e.Status).ToList());

	/// <summary>해당 ID 가 이 FlowApp 인스턴스에 등록돼 있지 않으면 null. 빈 조합은 등록돼 Disabled 입니다.</summary>
	public FlowHotkeyStatus? GetStatus(string id)
		=> OnUi(() => _entries.TryGetValue(id, out var e) ? e.Status : null);

	/// <summary>단축키 등록 API. id = 이 FlowApp 인스턴스 안에서 유일한 식별자. displayName = 설정·등록부에 보여 주는 이름.</summary>
	public FlowHotkeyStatus Register(string id, string displayName, string comboText, bool enabled, Action callback)
	{
		if (string.IsNullOrWhiteSpace(comboText))
			return Register(id, displayName, (HotkeyConfig?)null, enabled, callback);
		// 조합을 못 읽으면 잘못된 문자열을 Disabled 로 두지 않고 'Invalid' 상태로 만든다.
		return TryParseCombo(comboText, out var combo)
			? Register(id, displayName, combo, enabled, callback)
			: OnUi(() => SetInvalid(id, displayName, enabled, callback));
	}

	/// <summary>단축키 등록 API. combo 가 null 이면 등록은 하되 Disabled(설정에서 '미설정' 상태).</summary>
	public FlowHotkeyStatus Register(string id, string displayName, HotkeyConfig? combo, bool enabled, Action callback)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentNullException.ThrowIfNull(callback);
		return OnUi(() =>
		{
			if (!_entries.TryGetValue(id, out var e))
			{
				e = new Entry { Id = id, DisplayName = displayName ?? id, Callback = callback };
				_entries[id] = e;
			}
			e.DisplayName = displayName ?? id;
			e.Callback = callback;
			e.Combo = combo;
			e.Enabled = enabled;
			return Apply(e);
		});
	}

	/// <summary>설정 UI 에서 조합을 바꿨을 때 호출한다.</summary>
	public FlowHotkeyStatus? Rebind(string id, string comboText, bool enabled)
		=> OnUi(() =>
		{
			if (!_entries.TryGetValue(id, out var e))
				return null;

			if (string.IsNullOrWhiteSpace(comboText))
			{
				e.Combo = null;
				e.Enabled = enabled;
				return Apply(e);
			}
			// 조합을 못 읽으면 옛 조합을 그대로 쓰지 않고 'Invalid' 로 바꾼다 — 사용자가 바꾼 조합이 조용히 무시되는 것처럼 보이지 않도록.
			if (!TryParseCombo(comboText, out var combo))
				return SetInvalid(id, e.DisplayName, enabled, e.Callback);

			e.Combo = combo;
			e.Enabled = enabled;
			return Apply(e);
		});

	/// <summary>ID 로 해제한다. 등록돼 있지 않아도 오류가 아니다.</summary>
	public void Unregister(string id)
		=> OnUi<int>(() =>
		{
			if (_entries.TryGetValue(id, out var e))
			{
				ReleaseNative(e);
				_entries.Remove(id);
				WriteRegistry(remove: id);
			}
			return 0;
		});

	public void UnregisterAll()
		=> OnUi(() =>
		{
			foreach (var e in _entries.Values)
				ReleaseNative(e);
			_entries.Clear();
			WriteRegistry(removeAllOfApp: true);
			return 0;
		});

	// ---------------------------------------------------------------- 내부 (UI 스레드 전용)
	FlowHotkeyStatus SetInvalid(string id, string displayName, bool enabled, Action callback)
	{
		if (!_entries.TryGetValue(id, out var e))
		{
			e = new Entry { Id = id, DisplayName = displayName ?? id, Callback = callback };
			_entries[id] = e;
		}
		// The old registration is released before the status changes, so the previous key stops
		// firing.
		ReleaseNative(e); // 손에 쥐고 있던 조합은 놓는다 — 바꾸려던 조합이 못 읽히면 옛 조합으로 계속 도는 일이 없도록
		e.Combo = null;
		e.Enabled = enabled;
		// A disabled entry with unreadable text reads as Disabled, not Invalid, so settings only
		// flag an error for shortcuts meant to be on.
		e.Status = new FlowHotkeyStatus(e.Id, e.DisplayName, null, enabled, enabled ? FlowHotkeyState.Invalid : FlowHotkeyState.Disabled);
		WriteRegistry();
		RaiseChanged(e.Status);
		return e.Status;
	}

	FlowHotkeyStatus Apply(Entry e)
	{
		ReleaseNative(e);

		FlowHotkeyStatus status;
		if (!e.Enabled || e.Combo is null)
			status = new(e.Id, e.DisplayName, e.Combo, e.Enabled, FlowHotkeyState.Disabled);
		// 모디파이어 없는 조합은 타이핑을 가로채므로 Invalid 로 친다(RegisterHotKey 도 허용하지만
		// 메모장·Word 의 글자 입력을 먹는다).
		else if (!IsUsableCombo(e.Combo))
			status = new(e.Id, e.DisplayName, e.Combo, true, FlowHotkeyState.Invalid);
		else if (_entries.Values.FirstOrDefault(o => o != e && o.NativeId >= 0 && o.Combo is not null && SameCombo(o.Combo, e.Combo)) is { } sameApp)
			status = new(e.Id, e.DisplayName, e.Combo, true, FlowHotkeyState.InUseByFlowApp, AppName, ERROR_HOTKEY_ALREADY_REGISTERED);
		else
		{
			// Native IDs only grow and are never reused, so a late WM_HOTKEY for a released ID
			// finds no entry.
			var nativeId = _nextNativeId++;
			var hwnd = _source?.Handle ?? IntPtr.Zero;
			// MOD_NOREPEAT (0x4000) is forced on whether or not the stored modifiers already carry
			// it, so holding the keys down raises WM_HOTKEY once rather than on every auto-repeat.
			uint mods = ((uint)e.Combo.Modifiers & ~0x4000u) | 0x4000u; // MOD_NOREPEAT
			if (hwnd != IntPtr.Zero && RegisterHotKey(hwnd, nativeId, mods, e.Combo.VirtualKey))
			{
				e.NativeId = nativeId;
				_byNativeId[nativeId] = e;
				status = new(e.Id, e.DisplayName, e.Combo, true, FlowHotkeyState.Registered);
			}
			else
			{
				// With no window handle RegisterHotKey was never called, so 0 is reported instead
				// of a stale last-error value.
				var err = hwnd == IntPtr.Zero ? 0 : Marshal.GetLastWin32Error();
				string? owner = null;
				// requireRunning is true here so rows left by exited processes, or rows that never
				// reached Registered, are not blamed for the failure.
				try { owner = FindConflict(ReadRegistryEntries(_registryPath), AppName, e.Id, e.Combo, requireRunning: true); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
				{ DiagLog.Warn(nameof(FlowGlobalHotkeys), $"등록부 읽기 실패: {ex.Message}"); }
				// With no matching suite row, the key is taken to be held by a program outside the
				// suite.
				status = new(e.Id, e.DisplayName, e.Combo, true,
					owner is null ? FlowHotkeyState.InUseByOther : FlowHotkeyState.InUseByFlowApp, owner, err);
				DiagLog.Warn(nameof(FlowGlobalHotkeys), $"{AppName}/{e.Id} {FormatCombo(e.Combo)} 등록 실패 (Win32 {err}{(owner is null ? "" : $", {owner} 사용 중")})");
			}
		}

		e.Status = status;
		WriteRegistry();
		RaiseChanged(status);
		return status;
	}

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool UnregisterHotKey(IntPtr hWnd, int id);

	void ReleaseNative(Entry e)
	{
		if (e.NativeId < 0)
			return;
		var hwnd = _source?.Handle ?? IntPtr.Zero;
		if (hwnd != IntPtr.Zero && !UnregisterHotKey(hwnd, e.NativeId))
			DiagLog.Warn(nameof(FlowGlobalHotkeys), $"UnregisterHotKey 실패 (Win32 {Marshal.GetLastWin32Error()}) — {e.Id}");
		// The map entry and NativeId are cleared even when UnregisterHotKey fails, so the entry
		// always reads as released afterwards.
		_byNativeId.Remove(e.NativeId);
		e.NativeId = -1;
	}

	void RaiseChanged(FlowHotkeyStatus st)
	{
		// A throwing handler is logged and swallowed so the registration result still reaches the
		// caller.
		try { StatusChanged?.Invoke(this, st); }
		catch (Exception ex) { DiagLog.Warn(nameof(FlowGlobalHotkeys), $"StatusChanged 처리기 예외: {ex}"); }
	}

	IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		// Unknown IDs are left unhandled so other hooks on the window still see them.
		if (msg == WM_HOTKEY && _byNativeId.TryGetValue(wParam.ToInt32(), out var e))
		{
			handled = true;
			Invoke(e);
		}
		return IntPtr.Zero;
	}

	static void Invoke(Entry e)
	{
		// A throwing callback is logged so it does not escape into the message loop.
		try { e.Callback(); }
		catch (Exception ex) { DiagLog.Warn(nameof(FlowGlobalHotkeys), $"{e.Id} 콜백 예외: {ex}"); }
	}

	/// <summary>자가 검증용: 네이티브 WM_HOTKEY 경로를 거치지 않고 콜백을 호출한다.</summary>
	internal bool SimulatePress(string id)
		=> OnUi(() =>
		{
			// NativeId >= 0 은 이 인스턴스가 끝내 등록한(활성) 조합뿐이다 — 충돌·실패·무조합은 이 값을 갖지 않는다.
			if (_entries.TryGetValue(id, out var e) && e.NativeId >= 0)
			{
				Invoke(e);
				return true;
			}
			return false;
		});

	// ---------------------------------------------------------------- UI 스레드 게이트

	T OnUi<T>(Func<T> f)
		=> _dispatcher.CheckAccess() ? f() : _dispatcher.Invoke(f);

	void DiscardUnused()
	{
		_disposed = true;
		_source?.RemoveHook(WndProc);
		_source?.Dispose();
		_source = null;
	}

	// ---------------------------------------------------------------- Dispose

	public void Dispose()
	{
		// This early check is not locked; a second concurrent Dispose can still enter, and its
		// work is repeated on the dispatcher.
		if (_disposed)
			return;

		OnUi(() =>
		{
			foreach (var e in _entries.Values)
				ReleaseNative(e);
			// Registry rows are removed while the status data is still present, before the entries
			// are cleared.
			WriteRegistry(removeAllOfApp: true);
			_entries.Clear();
			_source?.RemoveHook(WndProc);
			_source?.Dispose();
			_source = null;
			return 0;
		});
		_disposed = true;
		lock (InstanceLock)
		{
			if (ReferenceEquals(_instance, this))
				_instance = null;
		}
	}

	// ---------------------------------------------------------------- 조합 검증/표시

	/// <summary>설정 UI 의 Combo 문자열을 조합으로 읽는다. HotkeyConfig.TryParse 와 같은 형식(Ctrl+Shift+D0).</summary>
	public static bool TryParseCombo(string text, out HotkeyConfig combo)
	{
		// Text that parses but has no modifier or no key is treated as unreadable, so Register and
		// Rebind mark it Invalid.
		if (HotkeyConfig.TryParse(text, out combo!) && IsUsableCombo(combo))
			return true;
		// On failure combo is set to None/None so callers never read a null out value.
		combo = new(HotkeyModifiers.None, Key.None);
		return false;
	}

	/// <summary>일반 키나 기능 키가 있는지(Ctrl/Alt/Shift/Win 중 하나 이상 동반한 조합만 쓴다). 모디파이어 없는 조합은 타이핑과 충돌한다.</summary>
	public static bool IsUsableCombo(HotkeyConfig c)
		=> c.Key != Key.None && (c.Modifiers & ~HotkeyModifiers.NoRepeat) != 0;

	/// <summary>Ctrl+Shift+D0 형식의 읽기용 표기 (로그·상태 행에 쓴다).</summary>
	public static string FormatCombo(HotkeyConfig c)
	{
		var parts = new List<string>(5);
		if (c.Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
		if (c.Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
		if (c.Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
		if (c.Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
		// D0~D9 는 숫자로 나타낸다(WPF Key.D0 이름을 그대로 쓰지 않는다)
		parts.Add(c.Key is >= Key.D0 and <= Key.D9
			? ((int)c.Key - (int)Key.D0).ToString(CultureInfo.InvariantCulture)
			: c.Key.ToString());
		return string.Join("+", parts);
	}

	public static bool SameCombo(HotkeyConfig a, HotkeyConfig b)
		=> a.Key == b.Key && (a.Modifiers & ~HotkeyModifiers.NoRepeat) == (b.Modifiers & ~HotkeyModifiers.NoRepeat);

	// ---------------------------------------------------------------- 등록부

	/// <summary>모든 FlowApp 의 단축키 할당을 앱 이름, 표시 이름 순으로 읽는다.</summary>
	public static IReadOnlyList<FlowHotkeyRegistryEntry> ReadSuiteRegistry()
	{
		try
		{
			return ReadRegistryEntries(RegistryPath)
				.OrderBy(e => e.App, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.DisplayName, StringComparer.CurrentCulture)
				.ToList();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{ DiagLog.Warn(nameof(FlowGlobalHotkeys), "등록부 읽기 실패: " + ex.Message); return []; }
	}

	/// <summary>단축키 추가 전에 확인하는 용도. 다른 FlowApp 이 같은 조합을 이미 쓰고 있으면 그 앱 이름, 아니면 null.</summary>
	public static string? FindFlowAppConflict(string appName, string id, HotkeyConfig combo)
	{
		try { return FindConflict(ReadRegistryEntries(RegistryPath), appName, id, combo, requireRunning: false); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{ DiagLog.Warn(nameof(FlowGlobalHotkeys), "등록부 읽기 실패: " + ex.Message); return null; }
	}

	/// <summary>
	/// entries 중 이 조합을 켜 둔 다른 FlowApp 의 이름, 없으면 null.
	/// requireRunning = true 는 실패 진단용: 프로세스가 살아 있고 실제로 등록까지 끝난 행만 센다.
	/// </summary>
	public static string? FindConflict(IEnumerable<FlowHotkeyRegistryEntry> entries, string appName, string id, HotkeyConfig combo, bool requireRunning)
	{
		foreach (var r in entries)
		{
			if (string.Equals(r.App, appName, StringComparison.OrdinalIgnoreCase))
				continue;
			if (!r.Enabled || string.IsNullOrEmpty(r.Combo))
				continue;
			// Without requireRunning, any enabled row of another app counts, including rows from
			// processes that have exited.
			if (!requireRunning || r.IsRunning && r.State == FlowHotkeyState.Registered)
				if (HotkeyConfig.TryParse(r.Combo, out var other) && SameCombo(other, combo))
					return r.App;
		}
		return null;
	}

	/// <summary>등록부 JSON 을 읽는다. 파일이 없거나 비어 있으면 빈 목록.</summary>
	internal static List<FlowHotkeyRegistryEntry> ReadRegistryEntries(string path)
	{
		var list = new List<FlowHotkeyRegistryEntry>();
		if (!File.Exists(path))
			return list;
		// 다른 앱의 갱신(원자 교체)을 막지 않도록 읽자마자 파일을 놓는다
		string text;
		// FileShare.ReadWrite | Delete lets other apps replace or rewrite the file while it is
		// being read.
		using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		using (var reader = new StreamReader(fs))
			text = reader.ReadToEnd();
		if (string.IsNullOrWhiteSpace(text) || JsonNode.Parse(text) is not JsonObject root || root["entries"] is not JsonArray arr)
			return list;

		foreach (var node in arr)
		{
			if (node is not JsonObject row)
				continue;
			var app = (string?)row["app"];
			var id = (string?)row["id"];
			if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(id))
				continue;
			// An unknown or missing state falls back to the enum's default value.
			Enum.TryParse((string?)row["state"], out FlowHotkeyState state);
			// A missing pid becomes 0, which IsProcessAlive treats as not running.
			int pid = row["pid"] is JsonValue pv && pv.TryGetValue<int>(out var p) ? p : 0;
			var started = row["started"] is JsonValue sv && sv.TryGetValue<System.DateTime>(out var ts) ? ts : default;
			var updated = row["updated"] is JsonValue uv && uv.TryGetValue<System.DateTime>(out var tu) ? tu : default;
			list.Add(new(app, id,
				(string?)row["name"] ?? id, (string?)row["combo"] ?? "",
				row["enabled"] is JsonValue ev && ev.TryGetValue<bool>(out var en) && en,
				state, pid, updated, started) { IsRunning = IsProcessAlive(pid, started) });
			var conflict = (string?)row["conflict"];
			list[^1].ConflictApp = conflict is { Length: > 0 } ? conflict : null;
		}
		return list;
	}

	internal static bool IsProcessAlive(int pid, System.DateTime startedUtc)
	{
		if (pid <= 0) return false;
		try
		{
			using var p = Process.GetProcessById(pid);
			if (p.HasExited) return false;
			// A row with no start time cannot be checked for PID reuse, so a live PID is taken at
			// face value.
			if (startedUtc == default) return true; // 시작 시각을 모르는 행은(레거시) 살아 있는 쪽으로 본다
			// PID 가 살아 있어도 띄운 시각이 다르면 OS 가 재사용한 다른 프로세스다
			// — 그러면 죽은 FlowApp 이 예전에 쥔 조합이 계속 충돌로 보인다.
			return Math.Abs((p.StartTime.ToUniversalTime() - startedUtc).TotalSeconds) < 2;
		}
		catch (ArgumentException) { return false; } // PID 없음
		catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
		{ return true; } // 권한 밖(SYSTEM 등) 프로세스 — 살아 있는 쪽으로
	}

	/// <summary>이 앱이 소유한 행을 교체하고 다른 앱 행은 보존한다 (read-merge-write).</summary>
	void WriteRegistry(string? remove = null, bool removeAllOfApp = false)
	{
		try
		{
			// 상태가 정해진 항목만 쓴다.
			var snapshot = _entries.Values.Select(e => e.Status).Where(s => s is not null).Cast<FlowHotkeyStatus>().ToList();
			var app = AppName;
			var cleanOld = !_registryCleaned; // 처음 쓸 때만 다른 프로세스가 남긴 이 앱의 행을 치운다
			// 다른 앱들과 동시에 쓴다 — 각자 자기 행만 읽고·지우고·넣는다.
			if (SharedJsonFile.Update(_registryPath, root =>
			{
				if (root["entries"] is not JsonArray arr)
					root["entries"] = arr = [];
				// A version of 1 is written on every update, whatever the file held before.
				root["version"] = 1;
				for (int i = arr.Count - 1; i >= 0; i--)
				{
					if (arr[i] is not JsonObject row)
					{
						// Non-object rows are removed from the shared file even when they belong
						// to other apps.
						arr.RemoveAt(i); // 손으로 잘못 고친 행
						continue;
					}
					if (!string.Equals((string?)row["app"], app, StringComparison.OrdinalIgnoreCase))
						continue;
					var rowPid = row["pid"] is JsonValue pv && pv.TryGetValue<int>(out var p) ? p : 0;
					var id = (string?)row["id"];
					// 우리 pid 의 행은 지울 것과 다시 쓸 것만 뺀다.
					bool ours = rowPid == _pid;
					// Rows of this app left by another process are dropped only on the first
					// successful write, so stale rows from a crashed run vanish once; rows of this
					// pid are dropped only when removed or about to be rewritten from the
					// snapshot.
					bool drop = !ours && cleanOld || removeAllOfApp || (ours && (id == remove || snapshot.Any(s => s.Id == id)));
					if (drop)
						arr.RemoveAt(i);
				}
				if (!removeAllOfApp)
				{
					foreach (var st in snapshot)
						arr.Add(new JsonObject
						{
							["app"] = app, ["id"] = st.Id, ["name"] = st.DisplayName,
							["combo"] = st.Combo is null ? "" : st.Combo.ToString(),
							["enabled"] = st.Enabled, ["state"] = st.State.ToString(),
							["pid"] = _pid, ["started"] = _processStartUtc,
							["updated"] = System.DateTime.UtcNow, ["conflict"] = st.ConflictApp,
						});
				}
				return true;
			}) is SharedJsonFile.UpdateResult.Written or SharedJsonFile.UpdateResult.FirstRun)
				_registryCleaned = true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{ DiagLog.Warn(nameof(FlowGlobalHotkeys), "등록부 쓰기 실패(단축키 동작에는 영향 없음): " + ex.Message); }
	}
}
