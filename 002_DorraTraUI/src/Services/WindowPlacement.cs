using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.UI.Interop;

namespace DorraTra.UI.Services
{
    /// <summary>
    /// 창 “마지막 위치/크기” 공용 기억 코어 — 창마다 키를 주어 placement.json 한 파일에 저장·복원한다.
    ///
    /// <para><b>복원 경로</b></para>
    /// ① 창이 이미 Handle을 가졌으면 즉시, 아니면 SourceInitialized 다음에 적용한다.
    /// ② 기억값이 있으면 WindowStartupLocation을 Manual로 바꿔 Show 중 재계산과의 이중 적용을 막는다.
    /// ③ 저장된 자리가 어느 모니터에도 없으면 보이는 자리로 옮기고, 작업 영역보다 크면 작업 영역 안으로 줄인다.
    ///
    /// <para><b>저장 경로</b></para>
    /// Closing(취소 미발동 시) + 창이 숨겨질 때(WPF는 Hide()에 Closing을 올리지 않는다) +
    /// SessionEnding(세션 끝 안전망).
    /// </summary>
    public static class WindowPlacement
    {
        private const string FileName = "placement.json";

        private const int SW_HIDE = 0;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int WPF_RESTORETOMAXIMIZED = 2;

        // 열 때 읽기·닫을 때 쓰기뿐 — 들여쓰기로 사람이 읽을 수 있게(작은 파일, 핫패스 아님).
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        // 창별 Attach 중복 방지 — 이벤트를 두 번 붙이면 저장이 두 번 돈다(무해하나 낭비). 키는 창당 유일.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, string> _attached = new();

        /// <summary>
        /// 창에 위치/크기 기억을 붙인다. XAML은 건드리지 않고 생성자에서 한 줄 — 기존 이벤트·상태를 보존한다.
        /// key는 창 종류별 고유 식별자(같은 종류의 여러 창은 호출부가 차등 키를 만든다).
        /// </summary>
        public static void Attach(Window window, string key, WindowPlacementOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(window);
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            options ??= new WindowPlacementOptions();
            // ConditionalWeakTable holds the window weakly, so this guard does not keep closed
            // windows alive.
            if (_attached.TryGetValue(window, out _)) // 중복 가드 — 이미 붙였으면 무동작
                return;
            _attached.Add(window, key);

            string path = ResolvePath(options.StorageDirectory);
            // 복원을 건너뛸 조건 — 복원만 막고 저장은 평소대로(다음 평소 실행이 이번 결과를 이어받게).
            // 판정 실패는 "안 건너뜀" = 기존 동작.
            bool skip = false;
            // A throwing SkipRestore is logged and the restore goes ahead. A null delegate also
            // means the restore goes ahead.
            try { skip = options.SkipRestore?.Invoke() == true; }
            catch (Exception ex) { DiagLog.Warn("WindowPlacement", $"SkipRestore 판정 실패 — 복원함: {ex.Message}"); }
            Entry? saved = skip ? null : Load(path, key);
            // Manual is set before the handle exists, so WPF does not position the window during
            // Show and then get overwritten by the restore.
            if (saved is not null)
                window.WindowStartupLocation = WindowStartupLocation.Manual; // 이중 적용 방지

            // A window that already has a handle will never raise SourceInitialized, so the
            // restore runs immediately instead.
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
                ApplyOnReady();
            else
                window.SourceInitialized += OnReady;

            // 닫기 저장 — Closing은 취소(.Cancel)될 수 있으니 실제 닫힘에서만 저장한다.
            window.Closing += (_, e) => { if (!e.Cancel) SaveCurrent("닫기"); };

            // 세션 끝 안전망 — 시스템 종료/로그오프 때 Closing이 뜨지 않을 수 있다.
            // Application은 그 Dispatcher 스레드에서만 구독한다.
            var app = Application.Current;
            // SessionEnding is only subscribed from the application's dispatcher thread. A window
            // created on another thread gets no session-end save.
            if (app is not null && app.Dispatcher.CheckAccess())
                app.SessionEnding += OnSessionEnding;

            // 숨김 저장 — WPF는 Hide()에 Closing/Closed를 올리지 않아 가시성 변경을 직접 잡는다.
            window.IsVisibleChanged += OnVisibilityChanged;

            window.Closed += (_, _) =>
            {
                // The handler is captured per window on an application-wide event. Without this
                // removal, the closed window would stay referenced and would try to save again at
                // logoff.
                if (app is not null && app.Dispatcher.CheckAccess()) app.SessionEnding -= OnSessionEnding; // 앱 전체 수명의 구독을 창 닫힘에서 해제
                window.IsVisibleChanged -= OnVisibilityChanged;
            };

            void ApplyOnReady()
            {
                // Tracking runs even when there is no saved entry, so a layout reset can still
                // find this window.
                FlowLayoutReset.TrackWindow(window, path);
                if (saved is null) return;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                try
                {
                    ApplyEntry(window, saved, options.RememberMaximized);
                    if (options.RememberTopmost && saved.Top is bool top)
                        window.Topmost = top;
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("WindowPlacement", $"[{key}] 복원 실패: {ex.Message}");
                }
            }

            void OnReady(object? sender, EventArgs e)
            {
                // Unsubscribing first keeps the restore to a single run per attach.
                window.SourceInitialized -= OnReady;
                ApplyOnReady();
            }

            void SaveCurrent(string reason)
            {
                try
                {
                    var entry = Capture(window, options.RememberMaximized);
                    if (entry is null) return;
                    if (options.RememberTopmost)
                        entry.Top = window.Topmost;
                    Save(path, key, entry);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("WindowPlacement", $"[{key}] 저장 실패({reason}): {ex.Message}");
                }
            }

            void OnSessionEnding(object sender, SessionEndingCancelEventArgs e) => SaveCurrent("세션 끝");

            void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Only a change to hidden triggers a save. Being shown says nothing new about the
                // placement.
                if (e.NewValue is not false) return; // 표시 쪽은 저장 단서가 아니다
                // A window hidden before it ever had a handle has no placement to read.
                if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return; // Handle 없이 숨김=아직 동작한 적 없음
                SaveCurrent("숨김");
            }
        }

        /// <summary>키가 기억 파일에 있는지 — 첫 표시 전 판정용.</summary>
        public static bool HasEntry(string key, string? directory = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            return Load(ResolvePath(directory), key) is not null;
        }

        /// <summary>
        /// 키에 저장된 위치가 없을 때만 주어진 사각형으로 시드한다. 기존 저장이 있으면 덮지 않는다.
        /// screenCoordinates가 true면 화면 좌표를 작업 공간 좌표로 바꿔 저장한다. 잘못된 사각형은 false.
        /// </summary>
        public static bool SeedIfMissing(string key, Rect physicalBounds, bool maximized = false, string? directory = null, bool screenCoordinates = false)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            // NaN or infinite positions, and widths or heights that are not positive or are
            // infinite, are rejected before rounding. Note that !(w > 0) also catches NaN sizes.
            if (double.IsNaN(physicalBounds.X) || double.IsNaN(physicalBounds.Y)
                || double.IsInfinity(physicalBounds.X) || double.IsInfinity(physicalBounds.Y)
                || !(physicalBounds.Width > 0d) || !(physicalBounds.Height > 0d)
                || double.IsInfinity(physicalBounds.Width) || double.IsInfinity(physicalBounds.Height))
                return false;
            if (screenCoordinates)
                physicalBounds = MonitorGeometry.ScreenToWorkspace(physicalBounds);
            var entry = new Entry
            {
                X = (int)Math.Round(physicalBounds.X),
                Y = (int)Math.Round(physicalBounds.Y),
                W = (int)Math.Round(physicalBounds.Width),
                H = (int)Math.Round(physicalBounds.Height),
                Max = maximized,
            };
            return Save(ResolvePath(directory), key, entry, onlyIfMissing: true);
        }

        /// <summary>DIP 화면 경계를 시스템 DPI로 물리 픽셀로 바꿔 시드한다.</summary>
        public static bool SeedIfMissingDip(string key, Rect dipScreenBounds, bool maximized = false, string? directory = null)
        {
            // Rect.Empty has infinite size, so it is rejected here before being scaled.
            if (dipScreenBounds.IsEmpty) return false;
            double scale = MonitorGeometry.SystemDpiScale();
            // A scale that is zero, negative or NaN falls back to 1. For example, at scale 1.5 a
            // 100,100 800x600 DIP rectangle is seeded as 150,150 1200x900 pixels.
            if (!(scale > 0)) scale = 1;
            return SeedIfMissing(key, new Rect(
                dipScreenBounds.X * scale, dipScreenBounds.Y * scale,
                dipScreenBounds.Width * scale, dipScreenBounds.Height * scale), maximized, directory, screenCoordinates: true);
        }

        /// <summary>기본 파일 경로(진단·테스트용).</summary>
        public static string DefaultPath => ResolvePath(null);

        /// <summary>
        /// 저장된 자리를 한 번의 SetWindowPlacement로 적용한다. 보이는 창은 SW_SHOWNOACTIVATE, 숨은 창은 SW_HIDE로
        /// 두어 가시 상태를 바꾸지 않는다. 재읽기에서 크기가 달라졌으면 한 번 더 적용한다. 최대화는 WPF 상태로 정한다.
        /// </summary>
        private static void ApplyEntry(Window window, Entry saved, bool rememberMax)
        {
            var h = new WindowInteropHelper(window).Handle;
            if (h == IntPtr.Zero) return;
            var configuredRect = ResolveRestoreRect(saved);
            // A rectangle under 1 pixel on either side is not applied, and the window keeps its
            // default placement.
            if (configuredRect.Width < 1 || configuredRect.Height < 1) return;

            bool wantMax = rememberMax && saved.Max;
            var placement = NewPlacement();
            if (!NativeWindowing.GetWindowPlacement(h, ref placement)) return;
            // 플래그(최대화로 복원 등)는 비운다 — 최대화는 아래에서 WPF 상태로 정한다.
            placement.flags = 0;
            placement.rcNormalPosition = MonitorGeometry.ToRECT(configuredRect);

            // The show command keeps the current visibility. A hidden window stays hidden, and a
            // visible one is not activated or brought in front of another window.
            placement.showCmd = window.IsVisible
                ? SW_SHOWNOACTIVATE
                : SW_HIDE;

            NativeWindowing.SetWindowPlacement(h, ref placement);
            var after = NewPlacement();
            // 재읽기 — 시스템이 크기를 바꿨으면(최소 추적 크기 등) 한 번 더 적용한다.
            if (NativeWindowing.GetWindowPlacement(h, ref after))
            {
                // A second read catches a size the system changed, for example to meet a minimum
                // tracking size. The same placement is then applied once more, with no further
                // retries.
                if (after.rcNormalPosition.Width != placement.rcNormalPosition.Width
                    || after.rcNormalPosition.Height != placement.rcNormalPosition.Height)
                {
                    NativeWindowing.SetWindowPlacement(h, ref placement);
                }
            }

            // If the window is not being maximized but is minimized, it is returned to normal, so
            // the restored rectangle is actually shown.
            if (wantMax) window.WindowState = WindowState.Maximized;
            else if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        }

        internal static Rect ResolveRestoreRect(Entry saved)
        {
            // Negative saved sizes are clamped to 0 here, and ApplyEntry then rejects them as too
            // small.
            var configuredRect = new Rect(saved.X, saved.Y, Math.Max(0, saved.W), Math.Max(0, saved.H));
            // 저장 좌표는 작업 공간 기준 — 모니터 판정은 화면 좌표로 바꿔서 한다.
            var screenRect = MonitorGeometry.WorkspaceToScreen(configuredRect);
            // Moving a rectangle that lies off every monitor takes precedence over shrinking. The
            // two are never combined in one pass.
            if (MonitorGeometry.ComputeRescue(screenRect) is Rect rescued)
            {
                var moved = MonitorGeometry.ScreenToWorkspace(rescued);
                DiagLog.Info("WindowPlacement", $"저장된 창 자리가 어느 모니터에도 없어 옮겼습니다: ({saved.X},{saved.Y} {saved.W}x{saved.H}) → ({moved.X},{moved.Y} {moved.Width}x{moved.Height})");
                return moved;
            }
            // The rectangle is only shrunk when a nearest work area exists and FitInside returns a
            // change. Otherwise the saved rectangle is used as it stands.
            if (MonitorGeometry.TryGetNearestWorkArea(screenRect, out var workArea)
                && WindowFit.FitInside(screenRect, workArea) is Rect fitted)
            {
                var shrunk = MonitorGeometry.ScreenToWorkspace(fitted);
                DiagLog.Info("WindowPlacement", $"저장된 창 크기가 작업 영역보다 커서 줄였습니다: ({saved.X},{saved.Y} {saved.W}x{saved.H}) → ({shrunk.X},{shrunk.Y} {shrunk.Width}x{shrunk.Height})");
                return shrunk;
            }
            return configuredRect;
        }

        /// <summary>정상 표시 상태 기준의 현재 자리. 최대화/최소화는 뒤집지 않고 rcNormal만 읽는다.</summary>
        private static Entry? Capture(Window window, bool rememberMax)
        {
            var h = new WindowInteropHelper(window).Handle;
            if (h == IntPtr.Zero) return null;
            var placement = NewPlacement();
            if (!NativeWindowing.GetWindowPlacement(h, ref placement)) return null;
            var rc = placement.rcNormalPosition;
            // An empty normal rectangle is not saved, so a degenerate placement never overwrites a
            // good entry.
            if (rc.Width <= 0 || rc.Height <= 0) return null;
            // A minimized window that will restore to maximized still counts as maximized. Without
            // this, closing it while minimized would forget the maximized state.
            bool maximized = placement.showCmd == SW_SHOWMAXIMIZED
                || (placement.showCmd == SW_SHOWMINIMIZED && (placement.flags & WPF_RESTORETOMAXIMIZED) != 0);
            // Coordinates come from rcNormalPosition, which is the workspace-relative normal
            // rectangle. Saving a maximized window therefore keeps its restore size rather than
            // the full-screen size.
            return new Entry { X = rc.Left, Y = rc.Top, W = rc.Width, H = rc.Height, Max = rememberMax && maximized };
        }

        private static NativeWindowing.WINDOWPLACEMENT NewPlacement()
            => new NativeWindowing.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeWindowing.WINDOWPLACEMENT>() };

        internal static string ResolvePath(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                // With no directory given, the file lives under the roaming root, in a folder
                // named for the entry assembly, or "App" if that name is unavailable.
                string app = Assembly.GetEntryAssembly()?.GetName().Name ?? "App";
                directory = Path.Combine(FlowFolders.RoamingRoot, "DorraTra", app);
            }
            return Path.Combine(directory, FileName);
        }

        /// <summary>키의 저장 항목. 없거나 읽기 실패면 null(기본 배치).</summary>
        internal static Entry? Load(string path, string key)
        {
            try
            {
                // A corrupt file makes every key read as missing, but it is not rewritten until
                // the next save.
                return ReadAll(path).TryGetValue(key, out var entry) ? entry : null;
            }
            catch (Exception ex)
            {
                // 손상/접근 불가 → 기본 배치로 폴백. 진단에만 남긴다.
                DiagLog.Warn("WindowPlacement", $"읽기 실패({path}) — 기본 배치: {ex.Message}");
                return null;
            }
        }

        /// <summary>키 하나만 갱신해 디스크에 반영한다.</summary>
        internal static void Save(string path, string key, Entry entry) => Save(path, key, entry, onlyIfMissing: false);

        private static bool Save(string path, string key, Entry entry, bool onlyIfMissing)
        {
            // The mutex name comes from the full path, so every process writing the same
            // placement.json waits on the same lock. The "Local\" prefix limits that to the
            // current session.
            using var mutex = NamedMutexLock.OpenLegacy(MutexName(path));
            bool locked = false;
            try
            {
                // The wait is capped at 3 seconds so a stuck holder cannot hang a close or logoff.
                // On timeout the save still runs, relying only on the file store's own lock.
                try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { locked = true; }   // 옛 소유자 비정상 종료 = 소유권 획득
                if (!locked) DiagLog.Warn("WindowPlacement", "옛 잠금 대기 3초 초과 — 공용 파일 잠금만으로 저장합니다.");

                bool wrote = false;
                try
                {
                    // The update is a read-modify-write of the whole dictionary. Other windows'
                    // keys survive, and only this key is replaced.
                    new JsonFileStore<Dictionary<string, Entry>>(path, JsonOpts).Update(all =>
                    {
                        // When seeding, an existing entry is returned unchanged and wrote stays
                        // false. An earlier real placement therefore always beats a seed.
                        if (onlyIfMissing && all.ContainsKey(key)) return all;
                        all[key] = entry;
                        wrote = true;
                        return all;
                    }, TimeSpan.FromSeconds(3));
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
                {
                    DiagLog.Warn("WindowPlacement", $"창 자리 저장 건너뜀({path}, 키 {key}): {ex.Message}");
                    wrote = false;
                }
                return wrote;
            }
            finally
            {
                // Release only when this thread owns the mutex. Releasing after a timed-out wait
                // would throw.
                if (locked) mutex.ReleaseMutex();
            }
        }

        private static Dictionary<string, Entry> ReadAll(string path)
        {
            if (!File.Exists(path))
                return new Dictionary<string, Entry>(StringComparer.Ordinal);
            string json = File.ReadAllText(path);
            // An empty or whitespace file is read as no entries rather than as a parse error.
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, Entry>(StringComparer.Ordinal);
            var read = JsonSerializer.Deserialize<Dictionary<string, Entry>>(json);
            // The result is rebuilt with ordinal comparison, so keys match exactly, case included.
            return read is not null
                ? new Dictionary<string, Entry>(read, StringComparer.Ordinal)
                : new Dictionary<string, Entry>(StringComparer.Ordinal);
        }

        // 같은 파일을 쓰는 프로세스끼리 같은 이름 — 전체 경로(대문자)의 SHA256 앞 16자리.
        private static string MutexName(string path)
        {
            // Upper-casing the full path means different spellings of the same path share one
            // mutex. Only the first 16 hex digits, 64 bits, of the hash are kept.
            string normalized = Path.GetFullPath(path).ToUpperInvariant();
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 16);
            return "Local\\DorraTra.WindowPlacement." + hash;
        }

        internal sealed class Entry
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int W { get; set; }
            public int H { get; set; }
            public bool Max { get; set; }

            /// <summary>
            /// Top is written only when RememberTopmost filled it in, so entries saved without that
            /// option leave the field out.
            /// </summary>
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? Top { get; set; }
        }
    }
}
namespace DorraTra.UI.Resources
{
    // PowerStrings — Menu UI strings (localized via System.Resources)
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class PowerStrings
    {
        private static global::System.Resources.ResourceManager? _rm;
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Creation is not locked. Concurrent first access can build two managers, and the
                // last one assigned is the one kept.
                if (object.ReferenceEquals(_rm, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DorraTra.UI.Resources.PowerStrings", typeof(PowerStrings).Assembly);
                    _rm = temp;
                    // Registration happens once, inside the null check. SageUiStrings does not
                    // register its manager.
                    DorraTra.Platform.I18n.LocalizedStrings.RegisterLibraryResourceManager(temp);
                }
                return _rm!;
            }
        }

        /// <summary>Culture override; null uses CurrentCulture.</summary>
        public static global::System.Globalization.CultureInfo? Culture { get; set; } = null;

        /// <summary>
        /// A missing resource returns the key itself, so an absent translation shows the key
        /// instead of an empty string.
        /// </summary>
        private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

        /// <summary>Power menu button.</summary>
        public static string Menu => G("Power_Menu");

        /// <summary>Sleep option title.</summary>
        public static string Sleep => G("Power_Sleep");

        /// <summary>Hibernate option title.</summary>
        public static string Hibernate => G("Power_Hibernate");

        /// <summary>Restart option title.</summary>
        public static string Restart => G("Power_Restart");

        /// <summary>Shutdown option title.</summary>
        public static string Shutdown => G("Power_Shutdown");

        /// <summary>Lock screen option title.</summary>
        public static string Lock => G("Power_Lock");

        /// <summary>Display-off option title.</summary>
        public static string DisplayOff => G("Power_DisplayOff");

        /// <summary>Pre-execution confirm format.</summary>
        public static string ConfirmFormat => G("Power_ConfirmFormat");

        /// <summary>Sent format.</summary>
        public static string SentFormat => G("Power_SentFormat");

        /// <summary>Missing permission.</summary>
        public static string NoPermission => G("Power_NoPermission");

        /// <summary>Client missing.</summary>
        public static string ClientMissing => G("Power_ClientMissing");

        /// <summary>Unsupported format.</summary>
        public static string UnsupportedFormat => G("Power_UnsupportedFormat");

        /// <summary>Generic failure format.</summary>
        public static string FailedFormat => G("Power_FailedFormat");

        /// <summary>Maps an action name (trimmed, case-insensitive) to its localized label; unknown → null.</summary>
        public static string? ActionLabel(string action) => (action?.Trim().ToLowerInvariant()) switch
        {
            "sleep" => Sleep,
            "hibernate" => Hibernate,
            "restart" => Restart,
            "shutdown" => Shutdown,
            "lock" => Lock,
            "displayoff" => DisplayOff,
            _ => null,
        };
    }
}
namespace DorraTra.UI.Resources
{
    /// <summary>
    /// 영역 선택 창 표시 문자열. 키는 RegionStrings.resx와 1:1.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class RegionStrings
    {
        private static global::System.Resources.ResourceManager? _rm;
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(_rm, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DorraTra.UI.Resources.RegionStrings", typeof(RegionStrings).Assembly);
                    _rm = temp;
                    DorraTra.Platform.I18n.LocalizedStrings.RegisterLibraryResourceManager(temp);
                }
                return _rm!;
            }
        }

        /// <summary>Culture override; null uses CurrentCulture.</summary>
        public static global::System.Globalization.CultureInfo? Culture { get; set; } = null;

        private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

        /// <summary>Main window title.</summary>
        public static string Title => G("Region_Title");

        /// <summary>Overlay hint.</summary>
        public static string OverlayHint => G("Region_OverlayHint");

        /// <summary>Corner-point prompt title.</summary>
        public static string PickPointTitle => G("Region_PickPointTitle");

        /// <summary>Range-drag prompt title.</summary>
        public static string PickRangeTitle => G("Region_PickRangeTitle");

        /// <summary>Corner-point prompt hint.</summary>
        public static string PickPointHint => G("Region_PickPointHint");

        /// <summary>Range-drag prompt hint.</summary>
        public static string PickRangeHint => G("Region_PickRangeHint");

        /// <summary>Basis: image.</summary>
        public static string BasisImage => G("Region_BasisImage");

        /// <summary>Basis: screen.</summary>
        public static string BasisScreen => G("Region_BasisScreen");
    }
}
namespace DorraTra.UI.Resources
{
    // ResetStrings — Window UI strings (localized via System.Resources)
    // Reset sections: OsFlow layout + per-page settings.
    // Keys — ResetStrings.resx.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class ResetStrings
    {
        private static global::System.Resources.ResourceManager? _rm;
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(_rm, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DorraTra.UI.Resources.ResetStrings", typeof(ResetStrings).Assembly);
                    _rm = temp;
                    DorraTra.Platform.I18n.LocalizedStrings.RegisterLibraryResourceManager(temp);
                }
                return _rm!;
            }
        }

        /// <summary>Culture override; null uses CurrentCulture.</summary>
        public static global::System.Globalization.CultureInfo? Culture { get; set; } = null;

        private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

        /// <summary>Replace {0},{1}… tokens with arguments.</summary>
        public static string F(string format, params object[] args) => string.Format(global::System.Globalization.CultureInfo.CurrentCulture, format, args);

        /// <summary>Section title — "Reset".</summary>
        public static string RD_SectionTitle => G("RD_SectionTitle");

        /// <summary>OsFlow layout reset button.</summary>
        public static string RD_LayoutButton => G("RD_LayoutButton");

        /// <summary>OsFlow layout description.</summary>
        public static string RD_LayoutDesc => G("RD_LayoutDesc");

        /// <summary>Per-page settings reset button.</summary>
        public static string RD_SettingsButton => G("RD_SettingsButton");

        /// <summary>Per-page settings reset description.</summary>
        public static string RD_SettingsDesc => G("RD_SettingsDesc");

        /// <summary>Per-page selection button format (current page name).</summary>
        public static string RD_PageButtonFormat => G("RD_PageButtonFormat");

        /// <summary>Note on what is kept.</summary>
        public static string RD_KeptNote => G("RD_KeptNote");

        /// <summary>Reset confirmation title.</summary>
        public static string RD_ConfirmTitle => G("RD_ConfirmTitle");

        /// <summary>Layout reset confirmation message.</summary>
        public static string RD_LayoutConfirm => G("RD_LayoutConfirm");

        /// <summary>{0}=section name — settings reset confirmation format.</summary>
        public static string RD_SettingsConfirmFormat => G("RD_SettingsConfirmFormat");

        /// <summary>Scope word for "all".</summary>
        public static string RD_ScopeAll => G("RD_ScopeAll");

        /// <summary>{0}=page name — scope word for one page.</summary>
        public static string RD_ScopePageFormat => G("RD_ScopePageFormat");

        /// <summary>Layout reset completion message.</summary>
        public static string RD_LayoutDone => G("RD_LayoutDone");

        /// <summary>Settings reset completion message.</summary>
        public static string RD_SettingsDone => G("RD_SettingsDone");

        /// <summary>Restart prompt format.</summary>
        public static string RD_RestartPromptFormat => G("RD_RestartPromptFormat");

        /// <summary>Restart later.</summary>
        public static string RD_RestartLater => G("RD_RestartLater");

        /// <summary>Restart failure message.</summary>
        public static string RD_RestartFailed => G("RD_RestartFailed");

        /// <summary>Restart failure, then close.</summary>
        public static string RD_RestartFailedClosing => G("RD_RestartFailedClosing");

        /// <summary>Restart canceled — applied on next start.</summary>
        public static string RD_RestartCanceledApplyNext => G("RD_RestartCanceledApplyNext");

        /// <summary>Failure display format.</summary>
        public static string RD_FailedFormat => G("RD_FailedFormat");
    }
}
namespace DorraTra.UI.Resources
{
    // SageUiStrings — Sage dialog UI strings (localized via System.Resources)
    // Keys — SageUiStrings.resx.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class SageUiStrings
    {
        private static global::System.Resources.ResourceManager? _rm;
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(_rm, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DorraTra.UI.Resources.SageUiStrings", typeof(SageUiStrings).Assembly);
                    _rm = temp;
                }
                return _rm!;
            }
        }

        /// <summary>Culture override; null uses CurrentCulture.</summary>
        public static global::System.Globalization.CultureInfo? Culture { get; set; } = null;

        private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

        /// <summary>Card title.</summary>
        public static string Title => G("SageUi_Title");

        /// <summary>Card title tooltip.</summary>
        public static string TitleTip => G("SageUi_TitleTip");

        /// <summary>Role sentence.</summary>
        public static string Role => G("SageUi_Role");

        /// <summary>Payload preview — context section header.</summary>
        public static string ContextHeader => G("SageUi_ContextHeader");

        /// <summary>Payload preview — templates section header.</summary>
        public static string TemplatesHeader => G("SageUi_TemplatesHeader");

        /// <summary>Card answer area — label.</summary>
        public static string AnswerHeader => G("SageUi_AnswerHeader");

        /// <summary>Card answer area — empty state.</summary>
        public static string AnswerEmpty => G("SageUi_AnswerEmpty");

        /// <summary>Card answer area — details button.</summary>
        public static string AnswerDetails => G("SageUi_AnswerDetails");

        /// <summary>Retrying status format.</summary>
        public static string RetryingFormat => G("SageUi_RetryingFormat");

        /// <summary>Building status format.</summary>
        public static string BuildingFormat => G("SageUi_BuildingFormat");

        /// <summary>Input box placeholder.</summary>
        public static string InputPlaceholder => G("SageUi_InputPlaceholder");

        /// <summary>Send button.</summary>
        public static string Send => G("SageUi_Send");

        /// <summary>Stop button.</summary>
        public static string Stop => G("SageUi_Stop");

        /// <summary>Copy answer button.</summary>
        public static string Copy => G("SageUi_Copy");

        /// <summary>Copied (transient label).</summary>
        public static string Copied => G("SageUi_Copied");

        /// <summary>Ask-again button.</summary>
        public static string Again => G("SageUi_Again");

        /// <summary>Continue in Sage.</summary>
        public static string ContinueInSage => G("SageUi_ContinueInSage");

        /// <summary>Close button label.</summary>
        public static string Close => G("SageUi_Close");

        /// <summary>Local-only badge.</summary>
        public static string LocalBadge => G("SageUi_LocalBadge");

        /// <summary>Status — connecting.</summary>
        public static string StatusConnecting => G("SageUi_StatusConnecting");

        /// <summary>Status — loading model.</summary>
        public static string StatusLoading => G("SageUi_StatusLoading");

        /// <summary>Status — thinking.</summary>
        public static string StatusThinking => G("SageUi_StatusThinking");

        /// <summary>Status — queued format.</summary>
        public static string StatusQueuedFormat => G("SageUi_StatusQueuedFormat");

        /// <summary>Status — done format.</summary>
        public static string StatusDoneFormat => G("SageUi_StatusDoneFormat");

        /// <summary>Status — failed format.</summary>
        public static string StatusFailedFormat => G("SageUi_StatusFailedFormat");

        /// <summary>Excluded-chip tooltip.</summary>
        public static string ChipOffTip => G("SageUi_ChipOffTip");

        /// <summary>Included-chip tooltip.</summary>
        public static string ChipOnTip => G("SageUi_ChipOnTip");

        /// <summary>Text chip format.</summary>
        public static string TextChipFormat => G("SageUi_TextChipFormat");

        /// <summary>Image chip format.</summary>
        public static string ImageChipFormat => G("SageUi_ImageChipFormat");

        /// <summary>Redacted count format.</summary>
        public static string RedactedFormat => G("SageUi_RedactedFormat");

        /// <summary>Preview window title.</summary>
        public static string PreviewTitle => G("SageUi_PreviewTitle");

        /// <summary>Instruction chip.</summary>
        public static string InstructionChip => G("SageUi_InstructionChip");

        /// <summary>Card body — not-installed state main text.</summary>
        public static string CardNotInstalled => G("SageUi_CardNotInstalled");

        /// <summary>Card body — install button.</summary>
        public static string CardInstall => G("SageUi_CardInstall");

        /// <summary>Card body — install hint.</summary>
        public static string CardInstallHint => G("SageUi_CardInstallHint");

        /// <summary>Card body — no-model main text.</summary>
        public static string CardNoModel => G("SageUi_CardNoModel");

        /// <summary>Card body — open models settings button.</summary>
        public static string CardOpenModels => G("SageUi_CardOpenModels");

        /// <summary>Card body — CLI-only main text.</summary>
        public static string CardCliOnly => G("SageUi_CardCliOnly");

        /// <summary>Card body — enable API button.</summary>
        public static string CardEnableApi => G("SageUi_CardEnableApi");

        /// <summary>Card body — disabled main text.</summary>
        public static string CardDisabled => G("SageUi_CardDisabled");

        /// <summary>Card body — dismiss button.</summary>
        public static string CardDismiss => G("SageUi_CardDismiss");

        /// <summary>Hide-button confirmation.</summary>
        public static string CardHideButtonAsk => G("SageUi_CardHideButtonAsk");

        /// <summary>Toast — API enabled.</summary>
        public static string ApiEnabled => G("SageUi_ApiEnabled");

        /// <summary>Toast — enable failed.</summary>
        public static string ApiEnableFailed => G("SageUi_ApiEnableFailed");

        /// <summary>Toast — continue failed.</summary>
        public static string ContinueFailed => G("SageUi_ContinueFailed");

        /// <summary>No question.</summary>
        public static string NoQuestion => G("SageUi_NoQuestion");

        /// <summary>Busy — wait.</summary>
        public static string BusyWait => G("SageUi_BusyWait");

        /// <summary>Apply confirmation format.</summary>
        public static string ApplyConfirmFormat => G("SageUi_ApplyConfirmFormat");

        /// <summary>Apply toast — done.</summary>
        public static string ApplyDone => G("SageUi_ApplyDone");

        /// <summary>Apply toast — failed format.</summary>
        public static string ApplyFailedFormat => G("SageUi_ApplyFailedFormat");

        /// <summary>Template menu — plain ask.</summary>
        public static string MenuAsk => G("SageUi_MenuAsk");

        /// <summary>Template menu — ask with own instruction.</summary>
        public static string MenuAskCustom => G("SageUi_MenuAskCustom");

        /// <summary>Template menu — explain.</summary>
        public static string TplExplain => G("SageUi_TplExplain");

        /// <summary>Template prompt — explain.</summary>
        public static string TplExplainPrompt => G("SageUi_TplExplainPrompt");

        /// <summary>Template menu — summarize.</summary>
        public static string TplSummarize => G("SageUi_TplSummarize");

        /// <summary>Template prompt — summarize.</summary>
        public static string TplSummarizePrompt => G("SageUi_TplSummarizePrompt");

        /// <summary>"(System default)" option name.</summary>
        public static string SystemDefault => G("SageUi_SystemDefault");

        /// <summary>Context label.</summary>
        public static string ContextLabel => G("SageUi_ContextLabel");

        /// <summary>Game GPU warning.</summary>
        public static string GameGpuWarn => G("SageUi_GameGpuWarn");

        /// <summary>Context summary format.</summary>
        public static string ContextSummaryFormat => G("SageUi_ContextSummaryFormat");

        /// <summary>Templates summary format.</summary>
        public static string TemplatesSummaryFormat => G("SageUi_TemplatesSummaryFormat");

        /// <summary>Asked history row format.</summary>
        public static string AskedFormat => G("SageUi_AskedFormat");

        /// <summary>Follow-up history row format.</summary>
        public static string AskedFollowUpFormat => G("SageUi_AskedFollowUpFormat");

        /// <summary>Template run history row format.</summary>
        public static string AskedTemplateFormat => G("SageUi_AskedTemplateFormat");
    }
}
