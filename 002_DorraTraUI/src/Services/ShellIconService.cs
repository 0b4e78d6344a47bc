using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

/// <summary>
/// Shell icon extraction and caching — Windows Explorer-style icons for folders
/// and files.
/// </summary>
public static class ShellIconService
{
    // 비동기 전환 후 BitmapSource 캐시는 백그라운드 스레드와 UI 스레드가 동시에 읽고/쓰므로
    // 스레드 안전 컨테이너로 교체했다. ConcurrentDictionary 는 GetOrAdd 가 원자적이고,
    // 스냅샷 열거(Count/Clear/Keys)도 예외 없이 수행된다.
    private static readonly ConcurrentDictionary<string, BitmapSource> Cache = new();

    /// <summary>아이콘 캐시 최대 항목 수(폴더·확장자·드라이브 통합). 기본값 512.</summary>
    public static int MaxCacheEntries { get; set; } = 512;

    public enum IconSize
    {
        Small = 0, // 16x16
        Large = 1  // 32x32
    }

    // -------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int    iIcon;
        public uint   dwAttributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    // -------------------------------------------------------------------------
    // P/Invoke
    // -------------------------------------------------------------------------

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref SHFILEINFO psfi,
        uint cbSizeFileInfo,
        uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    // -------------------------------------------------------------------------
    // SHGetFileInfo flags
    // -------------------------------------------------------------------------

    private const uint SHGFI_ICON            = 0x000000100;
    private const uint SHGFI_SMALLICON       = 0x000000001; // 16x16
    private const uint SHGFI_LARGEICON       = 0x000000000; // 32x32
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010; // don't check actual file

    private const uint FILE_ATTRIBUTE_NORMAL    = 0x00000080;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns the shell icon for a file or folder path, or <c>null</c> on failure.
    /// Icons are cached by type (folder vs. extension) for performance.
    /// </summary>
    public static BitmapSource? GetIcon(string path, bool isDirectory,
        IconSize size = IconSize.Small)
    {
        // A null or empty path returns null and never reaches the cache.
        if (string.IsNullOrEmpty(path))
            return null;

        // Directories share one key per size, and files share one key per lowercased extension, so
        // "a.TXT" and "b.txt" reuse the same icon.
        string cacheKey = isDirectory
            ? $"dir::{size}"
            : $"ext::{Path.GetExtension(path).ToLowerInvariant()}::{size}";

        // 조회/추가를 원자적으로 수행한다. 실패(null)는 캐시하지 않는다.
        var cached = Cache.GetOrAdd(cacheKey, _ => LoadIconUncached(path, isDirectory, size));
        // GetOrAdd stores whatever the factory returns, null included; removing null entries lets
        // the next call try the load again.
        if (cached == null)
            Cache.TryRemove(cacheKey, out _);

        // Enforced after every lookup, so the cache can briefly hold one entry over the limit
        // before it is emptied.
        EnforceCacheCap();

        return cached;
    }

    /// <summary>
    /// 드라이브 루트(<c>C:\</c> 등)의 아이콘(드라이브 종류별 — 로컬/USB/CD/네트워크).
    /// 실제 경로로 조회한다(<c>SHGFI_USEFILEATTRIBUTES</c> 미사용).
    /// 논리 드라이브 변화(꽂힘/제거)는 <c>GetLogicalDrives</c> 변동 감지(<c>EnsureDriveSetFresh</c>)로 잡아 캐시를 비운다. 실패 시 null.
    /// </summary>
    public static BitmapSource? GetDriveIcon(string driveRoot, IconSize size = IconSize.Small)
    {
        if (string.IsNullOrEmpty(driveRoot))
            return null;

        EnsureDriveSetFresh();

        // Uppercasing the root means "c:\" and "C:\" share an entry; InvalidateDrive builds its
        // prefix in the same form.
        string cacheKey = $"drive::{driveRoot.ToUpperInvariant()}::{size}";

        var cached = Cache.GetOrAdd(cacheKey, _ => LoadIconUncached(driveRoot, isDirectory: true, size, useFileAttributes: false));
        if (cached == null)
            Cache.TryRemove(cacheKey, out _);

        EnforceCacheCap();

        return cached;
    }

    /// <summary>
    /// 파일의 셸 아이콘을 돌려준다. PerFileIconExtensions
    /// 확장자(.exe/.lnk/.ico/…)는 경로별 추출이라 per-file 캐시에 저장(클라우드 전용
    /// 경로는 스킵 — 실물화 방지). 그 외 확장자는 확장자 키 경로(GetIcon
    /// (path, false, size)) 그대로.
    /// </summary>
    public static BitmapSource? GetFileIcon(string path, IconSize size = IconSize.Small)
    {
        // Whitespace-only paths are rejected here as well, unlike GetIcon, which checks only for
        // null or empty.
        if (string.IsNullOrWhiteSpace(path)) return null;
        var ext = Path.GetExtension(path);
        // Extensions outside the per-file set give the same icon for every file of that type, so
        // the shared extension cache is used.
        if (!PerFileIconExtensions.Contains(ext)) return GetIcon(path, false, size);

        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        { return GetIcon(path, false, size); }

        var fkey = $"{full}::{size}";
        // Cloud-only paths are never stored, so a cache hit can only come from a path that was
        // local when it was read.
        if (FileCache.TryGetValue(fkey, out var hit)) return hit;
        // 클라우드 전용 파일은 per-file 셸 아이콘 추출을 스킵(실물화 방지)
        if (FilePreviewClassifier.IsCloudOnlyPath(full)) return GetIcon(path, false, size);

        var icon = LoadIconUncached(full, false, size, useFileAttributes: false);
        // When per-file extraction fails, the generic icon for the extension is returned instead
        // of null.
        if (icon == null) return GetIcon(path, false, size);

        // 명시 상한 — 꽉 차면 비우고 재시작(LRU 아님)
        if (FileCache.Count >= MaxFileCacheEntries) FileCache.Clear();
        FileCache[fkey] = icon;
        return icon;
    }

    /// <summary>경로별 파일 아이콘 항목(모든 크기)을 지운다.</summary>
    public static void InvalidateFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        { return; }
        // Removes every size, so the next request extracts the file again, for example after an
        // executable or shortcut changes.
        foreach (var s in Enum.GetValues<IconSize>())
            FileCache.TryRemove($"{full}::{s}", out _);
    }

    /// <summary>테스트 가시화 — 경로별 아이콘 대상 확장자 판정.</summary>
    internal static bool UsesPerFileIcon(string path)
        => PerFileIconExtensions.Contains(Path.GetExtension(path ?? string.Empty));

    private static void EnforceCacheCap()
    {
        // The whole cache is dropped rather than evicting single entries; with MaxCacheEntries at
        // 0, any stored entry clears it again.
        if (Cache.Count <= MaxCacheEntries) return;
        Cache.Clear(); // MaxCacheEntries=0 disables caching. Reset current cache when exceedingly limits only.
    }

    /// <summary>Clear the icon cache (useful when underlying file system changes).</summary>
    public static void ClearCache()
    {
        Cache.Clear();
        // per-file(경로별) 아이콘 캐시도 함께 비움.
        FileCache.Clear();
    }

    /// <summary>
    /// Clear cached drive icon entries only; returns the number of removed entries.
    /// </summary>
    public static int ClearDriveCache()
    {
        var removed = 0;
        // Keys is a snapshot, so removing entries during the loop does not throw; entries added
        // meanwhile may be kept.
        foreach (var k in Cache.Keys)
        {
            if (k.StartsWith("drive::", StringComparison.Ordinal) && Cache.TryRemove(k, out _))
                removed++;
        }
        return removed;
    }

    /// <summary>
    /// 지정 드라이브(루트 prefix, 예: <c>C:\</c>)에 해당하는 항목만 캐시에서 제거한다(부분 무효화 — 나머지는 유지).
    /// 드라이브 결합 캐시 항목은 동일 드라이브의 모든 크기(Small/Large)에 걸쳐 있으므로 두 크기 모두 제거된다.
    /// 해당 드라이브 항목이 없으면 0을 반환한다.
    /// </summary>
    public static int InvalidateDrive(string driveRoot)
    {
        if (string.IsNullOrEmpty(driveRoot))
            return 0;

        var prefix = "drive::" + driveRoot.ToUpperInvariant() + "::";
        var removed = 0;
        foreach (var k in Cache.Keys)
        {
            if (k.StartsWith(prefix, StringComparison.Ordinal) && Cache.TryRemove(k, out _))
                removed++;
        }

        return removed;
    }

    // -------------------------------------------------------------------------
    // 논리 드라이브 폴링 변동 감지. GetDriveIcon 호출 시점에 GetLogicalDrives 비트마스크를 일정 간격으로
    // 확인해 변동(추가/제거)이 있으면 드라이브 아이콘 캐시를 비운다.
    // -------------------------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetLogicalDrives();

    private static long _lastDriveMask;
    private static long _lastDriveCheckTicks;

    /// <summary>체크 간격(2초 — GetLogicalDrives는 저렴하지만 호출 체크 최소화).</summary>
    private const long DriveCheckIntervalTicks = 2L * TimeSpan.TicksPerSecond;

    private static void EnsureDriveSetFresh()
    {
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastDriveCheckTicks);
        // With a 2-second interval, calls that arrive within 2 seconds of the last check skip the
        // GetLogicalDrives call.
        if (now - last < DriveCheckIntervalTicks)
            return;

        // 지연 시간(last)을 CAS로 업데이트 — 경쟁 시 다른 스레드가 이미 갱신했으면 이번 체크는 스킵(중복 비용 방지).
        if (Interlocked.CompareExchange(ref _lastDriveCheckTicks, now, last) != last)
            return;

        uint nowMask;
        try { nowMask = GetLogicalDrives(); }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(ShellIconService), "GetLogicalDrives 실패: " + ex.Message);
            return;
        }

        // A zero mask is ignored, so it never replaces the stored mask and cannot be taken as the
        // removal of every drive.
        if (nowMask == 0) return; // 이상값 — 무시.

        var prev = (uint)Interlocked.Exchange(ref _lastDriveMask, nowMask);
        // The first successful check only records the mask; caches are cleared only when a later
        // mask differs from it.
        if (prev == 0 || prev == nowMask) return; // 최초 또는 변화 없음.

        int dropped = ClearDriveCache();
        if (dropped > 0)
            DiagLog.Info(nameof(ShellIconService),
                $"논리 드라이브 변화 감지(0x{prev:X8} → 0x{nowMask:X8}) — 드라이브 아이콘 캐시 {dropped}건 무효화.");
    }

    /// <summary>
    /// SHGetFileInfo 로 아이콘 핸들을 얻어 고정된 BitmapSource 로 변환한다. 핸들은 항상 파기한다. 실패 시 null.
    /// </summary>
    private static BitmapSource? LoadIconUncached(string path, bool isDirectory, IconSize size, bool useFileAttributes = true)
    {
        var info = new SHFILEINFO();
        uint flags = SHGFI_ICON | (size == IconSize.Large ? SHGFI_LARGEICON : SHGFI_SMALLICON);
        uint attributes = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        if (useFileAttributes)
            flags |= SHGFI_USEFILEATTRIBUTES;

        // A zero return or a null icon handle both count as failure; only a real handle reaches
        // the try block below, so DestroyIcon is never called with a zero handle.
        if (SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) == IntPtr.Zero
            || info.hIcon == IntPtr.Zero)
        {
            // The last error is read but not used; failure is reported to callers only as null.
            _ = Marshal.GetLastWin32Error();
            return null;
        }

        try
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap immutable, so a background thread can create it and the UI
            // thread can draw it from the shared cache.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(ShellIconService), "BitmapSource 생성 실패: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
        finally
        {
            // The handle is destroyed on success and on failure alike; the frozen bitmap keeps its
            // own pixels, so the icon is no longer needed.
            DestroyIcon(info.hIcon);
        }
    }

    // Explicit ceiling for the per-file cache; beyond this it is cleared (not LRU-evicted — simpler, and an
    // evicted desktop/folder icon line gets re-extracted on next view anyway).
    public static int MaxFileCacheEntries { get; set; } = 256;

    /// <summary>
    /// 경로별 셸 아이콘 대상 확장자. 이들은 SHGetFileInfo 의 경로별 추출이 필요해
    /// 확장자 캐시 키를 쓸 수 없음 — per-file 캐시 경로. 그 외 확장자는
    /// <see cref="GetIcon"/>(path, false, …) 캐시 그대로.
    /// </summary>
    private static readonly HashSet<string> PerFileIconExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".lnk", ".ico", ".url", ".cur", ".ani", ".appref-ms", ".msc", ".scr", ".cpl" };

    /// <summary>
    /// 경로별 셸 아이콘 캐시 — 키는 "전체경로::크기". 클라우드 전용
    /// 파일은 추출 시 실물화(hydration)를 유발하므로 <see cref="FilePreviewClassifier.IsCloudOnlyPath"/>
    /// 면 캐시 없이 확장자 아이콘으로 폴백. LRU 제거는 하지 않는다 — 한도 초과 시
    /// 전체 비움 후 재시작.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> FileCache
        = new(StringComparer.OrdinalIgnoreCase);
}
