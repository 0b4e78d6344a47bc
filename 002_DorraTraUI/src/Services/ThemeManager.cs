using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.UI.Services;

/// <summary>WPF 전용 — <c>ResourceDictionary</c>·<c>ThemeChanged</c> 구독자는 Dispatcher UI 스레드.</summary>
public sealed class ThemeManager
{
    // 액센트 파생 농도 — Colors.*.xaml의 AccentHover/Pressed/Subtle 기본값과 맞춘다.
    // 문자열 키 다운튜닝과 함께 이동 이유가 같아 명명 상수로 선언.
    /// <summary>배경 블렌드 비율 — hover (다크/라이트).</summary>
    private const double HoverBlendDark = 0.12, HoverBlendLight = 0.15;
    /// <summary>배경 블렌드 비율 — pressed.</summary>
    private const double PressedBlendDark = 0.22, PressedBlendLight = 0.28;
    /// <summary>배경 블렌드 비율 — subtle 면.</summary>
    private const double SubtleBlendDark = 0.72, SubtleBlendLight = 0.85;
    /// <summary>이보다 밝은 액센트 위엔 어두운 전경.</summary>
    private const double AccentForegroundLuminanceCutoff = 0.55;

    /// <summary>고대비 트랙 전용 팔레트.</summary>
    public const string HighContrastPaletteUri = "pack://application:,,,/DorraTra.UI;component/Themes/Colors.HighContrast.xaml";

    /// <summary>
    /// Palette dictionary this instance merged last; ApplyTheme removes exactly this object before
    /// adding the next, so only one palette stays merged.
    /// </summary>
    private ResourceDictionary? _currentPalette;
    /// <summary>
    /// Compact overlay dictionary, or null when Comfortable; Comfortable adds nothing and falls
    /// back to the base metrics.
    /// </summary>
    private ResourceDictionary? _currentDensity;
    /// <summary>
    /// Last accepted accent hex, replayed after every palette swap because a new palette dictionary
    /// brings back its own default accent keys.
    /// </summary>
    private string? _currentAccentHex;
    /// <summary>
    /// Static so the general UserPreferenceChanged handler is attached once per process, whichever
    /// instance asks first.
    /// </summary>
    private static bool _systemEventsHooked;
    private static readonly object _hookLock = new();
    /// <summary>
    /// Latest instance that ran ApplyTheme; static cycle hotkeys and the system-event handler act
    /// on it and do nothing while it is null.
    /// </summary>
    private static ThemeManager? _instance;

    public AppTheme ActualTheme { get; private set; } = AppTheme.Light;
    public AppTheme CurrentPreference { get; private set; }
    // Flow.UX — 고대비(High Contrast) 분리 트랙. 다크·라이트 축과 독립인
    // '제3의 축'. 켜지면 색만 HC 반전판으로 자유롭게 바뀌고 다크/라이트 설정은 내부적으로 보존한다.
    // ※ 단순 토글이 아니라 별도 시스템 자원 트랙 — WCAG 대비 불변식을 시각 디자인 토큰과 분리.
    /// <summary>고대비(High Contrast) 분리 트랙 사용자 설정. 다크/라이트 축과 독립이며, 내부 다크·라이트
    /// 설정은 그대로 보존된다. <see cref="FollowSystemHighContrast"/>·시스템 고대비와 OR 합성은
    /// <see cref="IsHighContrastEffective"/>가 담당한다.</summary>
    public bool HighContrast { get; private set; }

    /// <summary>시스템 고대비를 따를지 여부. true면 <c>SystemParameters.HighContrast</c>(OR
    /// <see cref="HighContrast"/>)로 활성, 이때만 <c>UserPreferenceChanged</c>를 구독해 토글 즉시
    /// 재팔레트한다</summary>
    public bool FollowSystemHighContrast { get; set; }

    /// <summary>마지막으로 적용한 HC 상태 — 시스템 고대비 변화 재팔레트에서 비교용.</summary>
    public bool IsHighContrastApplied { get; private set; }

    /// <summary>현재 유효한 고대비 상태. HC 설정과 FollowSystemHighContrast+시스템 고대비의
    /// OR. 핫키 사이클 등은 raw <see cref="HighContrast"/>만 보지 말고 이것으로 판단해야 시스템 고대비도
    /// 반영된다.</summary>
    public bool IsHighContrastEffective => ResolveHighContrast(HighContrast, FollowSystemHighContrast, ReadSystemHighContrast());

    /// <summary>HC 유효 상태 합성 — 사용자 설정 OR (OS 추종 AND 시스템 고대비). 시스템 추종이 OFF면
    /// 시스템 값은 무시한다.</summary>
    public static bool ResolveHighContrast(bool userSetting, bool followSystem, bool systemHighContrast)
        => userSetting || (followSystem && systemHighContrast);

    /// <summary>고대비 트랙 켜기/끄기. <paramref name="enabled"/>면 시스템 고대비(HC 트랙)로
    /// 보내고 꺼지면 원래 브랜드 테마 선택으로 복귀한다(raw <see cref="CurrentPreference"/>는 유지).
    /// 사용자 설정 변경이므로 PreferenceChanged를 쏘지 않고 즉시 재팔레트한다.</summary>
    public void SetHighContrast(bool enabled)
    {
        // The raw preference is left alone; ApplyTheme reads HighContrast through
        // IsHighContrastEffective and re-resolves the palette.
        HighContrast = enabled;
        if (FollowSystemHighContrast) EnsureHighContrastHooked();
        ApplyTheme(CurrentPreference);
    }

    /// <summary>시스템 고대비 감지. WPF SystemParameters.HighContrast. 읽기 예외는 삼키고 false로
    /// 폴백한다(조기 시작·원격 세션 등 환경별 실패 방어).</summary>
    private static bool ReadSystemHighContrast()
    {
        try
        {
            return SystemParameters.HighContrast;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Falling back to false keeps the brand palette, so a failed read never forces the
            // high-contrast track.
            DorraTra.Core.Logging.DiagLog.Warn("ThemeManager", $"시스템 고대비 읽기 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>설정창이 승인한 시스템 고대비 추종이 처음 켜질 때 WM_SETTINGCHANGE 리스너를 1회 건다.</summary>
    private bool _hcHooked;

    private void EnsureHighContrastHooked()
    {
        // Guarded per instance so repeated toggles do not stack lambda subscriptions; the lambda
        // is never detached.
        if (_hcHooked) return;
        _hcHooked = true;
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only accessibility changes can flip system high contrast; other categories are
            // ignored here.
            if (!FollowSystemHighContrast || e.Category != UserPreferenceCategory.Accessibility) return;
            // 눈 편한 모드(오버레이)가 유효값을 이미 넘기므로 여기선 시스템 HC 변화분만 재평가한다 —
            // 아니면 시스템 재평가가 오버레이 틴트를 덮어써 곰보·재가입이 난다.
            if (IsHighContrastEffective != IsHighContrastApplied)
                ApplyTheme(CurrentPreference);
        };
    }

    /// <summary>밀도 트랙 위치 — Comfortable/Compact. 앱별 독립 설치(Host CompositionRoot) 시 Default.xaml의
    /// Metrics.*에 compact 덮어쓰기로 적용. 다크/라이트 축과 독립인 제3 트랙.</summary>
    public Density CurrentDensity { get; private set; }

    public event EventHandler<AppTheme>? ThemeChanged;
    public event EventHandler<Density>? DensityChanged;

    /// <summary>밀도가 실제 적용(자원 반영)될 때 — 단일 진입점 <see cref="ApplyDensity"/> 경유은 <see cref="DensityChanged"/> 도
    /// 발행하지만, Host CompositionRoot 의 부트스트랩 경로(별도 진입점)은 <see cref="DensityChanged"/> 없이 밀도를 직접
    /// 진입하므로, 이 정적 이벤트로 그 경우도 모든 앱 인스턴스에 통지한다.</summary>
    public static event EventHandler<Density>? DensityApplied;

    /// <summary>밀도 설정 변경 신호 — 정적 훅(부트스트랩·TrayMenu 경로가 DensityChanged 이벤트 없이/다른 프로세스 위치에서
    /// 바꿀 수 있어 이벤트 대신 정적 훅으로 통지할 때 등). <see cref="CycleDensity"/> 성공 경로만 호출한다 — 외부에서 밀도가
    /// 바뀌는 경로(부트스트랩·TrayMenu·Host CompositionRoot)는 외부 호출자가 직접 <see cref="DensityApplied"/>/<see cref="DensityChanged"/>
    /// 를 통해 발행한다(이 훅은 "사용자가 방금 설정한 값을 저장하라"는 신호로만 쓴다).</summary>
    public static event Action<Density>? DensityPreferenceChanged;

    /// <summary>팔레트가 적용될 때마다 발행되는 정적 통지.</summary>
    public static event EventHandler<AppTheme>? ThemeApplied;

    /// <summary>팔레트 적용 횟수 — 적용될 때마다 1씩 증가.</summary>
    internal static int ThemeGeneration { get; private set; }

    /// <summary>
    /// Every palette swap goes through here so the generation counter and the static event stay in
    /// step.
    /// </summary>
    private static void NotifyThemeApplied(object sender, AppTheme actual)
    {
        // Incremented before listeners run, so a handler that reads ThemeGeneration already sees
        // the new value.
        ThemeGeneration++;
        ThemeApplied?.Invoke(sender, actual);
    }

    internal static void AdvanceThemeGenerationForTests() => ThemeGeneration++;

    public bool AnimationsEnabled
    {
        get => FlowAnimations.Default.MotionEnabled;
        set => FlowAnimations.Default.MotionEnabled = value;
    }

    public static ThemeManager? Current => _instance;

    /// <summary>사용자가 F9로 팔레트(다크/라이트)를 바꾼 직후 호출되는 이벤트. <see cref="AppTheme"/>은 바뀐 선택.
    /// 호스트 앱(DorraTra.Host / ClipboardLauncher)이 이 이벤트를 구독해 자기네 설정 파일/레지스트리에 저장한다 —
    /// ThemeManager는 앱별 설정 저장 위치를 모르므로 저장 자체는 호출자가 맡는다.</summary>
    public static event Action<AppTheme>? PreferenceChanged;

    /// <summary>눈 편한 모드(silent) F9가 단독 사이클로 쓰는 팔레트 전용 토글 — 다크↔라이트. 방금 적용한 선택을
    /// <see cref="PreferenceChanged"/>로 통지해 호스트가 저장하게 한다. 단일 경로 originals 송신이 ThemeChanged로
    /// 자동 오버레이를 리프레시하므로 여기서 오버레이를 따로 갱신할 필요는 없다(silent 다크의
    /// 팔레트는 순수 다크와 동치).</summary>
    public static void CycleDarkLight()
    {
        // Before the first ApplyTheme there is no instance and the hotkey is a no-op.
        if (_instance is not { } mgr) return;
        // Toggles from the applied theme, not the preference, so System resolved to Dark goes to
        // Light.
        var next = mgr.ActualTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        mgr.ApplyTheme(next);
        // PreferenceChanged 구독자가 0명이면 사용자 선택이 저장되지 않아 다음 기동에서
        // 다시 시스템 테마로 폴백된다. 경고를 남겨 구독 누락을 진단 가능하게 한다.
        if (PreferenceChanged is null)
            DorraTra.Core.Logging.DiagLog.Warn(
                "ThemeManager",
                $"CycleDarkLight({next}) — PreferenceChanged 구독자가 없어 선택이 저장되지 않습니다. " +
                "호스트 앱이 ThemeManager.PreferenceChanged 를 구독해 자기 설정에 기록해야 합니다.");
        // A failing host save handler is logged and swallowed so the hotkey never throws after the
        // palette already changed.
        try { PreferenceChanged?.Invoke(next); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("silent", ex.Message ?? ""); }
    }

    public void ApplyTheme(AppTheme preference)
    {
        var app = Application.Current;
        if (app is null) return;
        // MergedDictionaries may only be touched on the UI thread; other threads marshal
        // synchronously and return.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => ApplyTheme(preference));
            return;
        }

        CurrentPreference = preference;
        // Runs before Resolve so the instance is registered even when the preference is not
        // System.
        EnsureSystemEventsHooked(preference);

        var actual = Resolve(preference);
        if (FollowSystemHighContrast) EnsureHighContrastHooked();
        bool isHc = IsHighContrastEffective;
        // High contrast always uses Dark as the reported theme, whatever the brand preference
        // resolves to.
        if (isHc) actual = AppTheme.Dark;
        Uri paletteUri;
        if (isHc) paletteUri = new Uri(HighContrastPaletteUri, UriKind.Absolute);
        else if (actual == AppTheme.Dark) paletteUri = new Uri("pack://application:,,,/DorraTra.UI;component/Themes/Colors.Dark.xaml", UriKind.Absolute);
        else paletteUri = new Uri("pack://application:,,,/DorraTra.UI;component/Themes/Colors.Light.xaml", UriKind.Absolute);

        // Recorded before the accent is replayed; ApplyAccentColor checks this flag to skip custom
        // accents under high contrast.
        IsHighContrastApplied = isHc;
        var dict = new ResourceDictionary { Source = paletteUri };
        var list = app.Resources.MergedDictionaries;

        // Removing the old palette first keeps later keys from an outdated dictionary from
        // shadowing the new one.
        if (_currentPalette is not null)
        {
            list.Remove(_currentPalette);
        }

        // Added last so its keys win over earlier merged dictionaries such as the density overlay
        // loaded before it.
        list.Add(dict);
        _currentPalette = dict;
        ActualTheme = actual;

        // Skipped under high contrast, but the hex stays stored and returns once the brand palette
        // is back.
        if (!string.IsNullOrEmpty(_currentAccentHex) && !isHc)
            ApplyAccentColor(_currentAccentHex);
        else if (isHc)
            foreach (var key in new[] { "AccentColor", "AccentHoverColor", "AccentPressedColor", "AccentSubtleColor", "AccentOnColor", "FocusRingColor",
                                        "AccentBrush", "AccentHoverBrush", "AccentPressedBrush", "AccentSubtleBrush", "AccentOnBrush", "FocusRingBrush",
                                        "AccentTextColor", "AccentTextBrush" })
                app.Resources.Remove(key);

        ThemeChanged?.Invoke(this, actual);
        NotifyThemeApplied(this, actual);
        // Saved density is read once, on the first theme apply, because the density overlay needs
        // the application resources to exist.
        EnsureDensityLoaded();
        FlowAnimations.Default.EnsureMotionLoaded();
        // 눈 편한 모드(오버레이)는 ThemeChanged 구독(단일 경로) + 초기 적용에서 originals 송신으로 자동 갱신된다
    }

    #region Density
    // Density 트랙 — ThemeManager가 단일 진실(CompositionRoot·TrayMenu 전부 위임).
    // ApplyDensity: Dictionary 여부와 무관하게 설치 앱(부트스트랩·메뉴) 모두 명시 로드한다(재팔레트
    // 시 페이로드 제거로 base(Default.xaml Metrics)로 리셋되는 본래 의도를 유지하려면 "설치 앱"
    // 판정에 의존하면 안 된다).
    private bool _densityLoaded;

    /// <summary>밀도 전용 영속 파일 경로(☆밀도 트랙 통합).</summary>
    public static string DensityPrefPath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "density_pref.txt");

    /// <summary>저장된 밀도 선호를 읽는다. 파일이 없거나 읽기에 실패하면 <see cref="Density.Comfortable"/>.</summary>
    public static Density LoadDensityPref()
    {
        try
        {
            if (!File.Exists(DensityPrefPath)) return Density.Comfortable;
            var tag = File.ReadAllText(DensityPrefPath).Trim().ToLowerInvariant();
            // Any content other than "compact", after trimming and lowercasing, counts as
            // Comfortable.
            return tag == "compact" ? Density.Compact : Density.Comfortable;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ThemeManager.LoadDensityPref", ex.Message ?? "");
            return Density.Comfortable;
        }
    }

    /// <summary>밀도 선호를 디스크에 원자 저장한다.</summary>
    public static void SaveDensityPref(Density density)
    {
        try
        {
            AtomicFile.WriteAllText(DensityPrefPath, density == Density.Compact ? "compact" : "comfortable");
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ThemeManager.SaveDensityPref", ex.Message ?? "");
        }
    }

    private void EnsureDensityLoaded()
    {
        if (_densityLoaded) return;
        // Set before loading so a failure or re-entry never loads twice; a Comfortable preference
        // needs no overlay.
        _densityLoaded = true;
        if (LoadDensityPref() == Density.Compact) ApplyDensity(Density.Compact);
    }

    public void ApplyDensity(Density density)
    {
        var app = Application.Current;
        if (app is null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => ApplyDensity(density));
            return;
        }

        var list = app.Resources.MergedDictionaries;
        if (_currentDensity is not null)
        {
            list.Remove(_currentDensity);
            // Cleared right away so a Comfortable request leaves no stale reference behind.
            _currentDensity = null;
        }

        if (density == Density.Compact)
        {
            var dict = new ResourceDictionary { Source = new Uri("pack://application:,,,/DorraTra.UI;component/Themes/Density.Compact.xaml", UriKind.Absolute) };
            list.Add(dict);
            _currentDensity = dict;
        }

        CurrentDensity = density;
        DensityChanged?.Invoke(this, density);
        DensityApplied?.Invoke(this, density); // Host CompositionRoot 등 부트스트랩 경로 통지(갭 정리)
    }

    /// <summary>밀도 전용 핫키에서 호출 — Comfortable ↔ Compact 토글(☆밀도 트랙 통합).</summary>
    public static void CycleDensity()
    {
        if (_instance is not { } mgr) return;
        var next = mgr.CurrentDensity == Density.Compact ? Density.Comfortable : Density.Compact;
        mgr.ApplyDensity(next);
        // Only the hotkey path persists; ApplyDensity itself never writes the preference file.
        SaveDensityPref(next);
        try { DensityPreferenceChanged?.Invoke(next); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("silent", ex.Message ?? ""); }
    }
    #endregion

    /// <summary>사용자 지정 브랜드 액센트 직접 적용(우상단 시스템명 길게누름 설정창). 저장된 hex를 받아
    /// AccentColor를 즉시 교체하고 AccentHover/Pressed/Subtle 변주를 다크/라이트에 맞춰 파생한다.
    /// 사용자 지정 액센트는 팔레트 재적용 후에도 유지(<see cref="ApplyTheme"/>이 <see cref="_currentAccentHex"/>로 재적용).
    /// 어두운 액센트 위엔 밝은 전경을, 밝은 액센트 위엔 어두운 전경을 자동 선택(WCAG AA 대조 근사).</summary>
    public void ApplyAccentColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        var app = Application.Current;
        if (app is null) return;
        // Invalid or empty input returns before the stored hex changes, so a bad value never
        // replaces a good accent.
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.Invoke(() => ApplyAccentColor(hex)); return; }
        Color accent;
        try
        {
            var c = ColorConverter.ConvertFromString(hex);
            if (c is Color col) accent = col;
            else return;
        }
        catch (FormatException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.ApplyAccentColor", $"잘못된 hex '{hex}' — {ex.Message}"); return; }
        catch (NotSupportedException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.ApplyAccentColor", $"지원되지 않는 형식 '{hex}' — {ex.Message}"); return; }
        catch (InvalidOperationException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.ApplyAccentColor", $"변환 실패 '{hex}' — {ex.Message}"); return; }
        // Stored even under high contrast, so the accent comes back when the brand palette
        // returns.
        _currentAccentHex = hex; // 팔레트 재적용 후에도 이 액센트 유지

        if (IsHighContrastApplied) return; // HC 고정 흑/황/노, 자유 액센트 금지

        // Dark themes lighten toward white and light themes darken toward black; for example a
        // Dark hover blend of 0.12 turns R=100 into 100+155*0.12, truncated to 118.
        var hover = ActualTheme == AppTheme.Dark ? Blend(accent, Colors.White, HoverBlendDark) : Blend(accent, Colors.Black, HoverBlendLight);
        var pressed = ActualTheme == AppTheme.Dark ? Blend(accent, Colors.White, PressedBlendDark) : Blend(accent, Colors.Black, PressedBlendLight);
        var subtle = ActualTheme == AppTheme.Dark ? Blend(accent, Colors.Black, SubtleBlendDark) : Blend(accent, Colors.White, SubtleBlendLight);
        // Cutoff 0.55 on gamma-encoded channels: pure yellow (255,255,0) gives about 0.93, so
        // black text; pure blue gives 0.07, so white.
        var fg = PerceivedLuminance(accent) > AccentForegroundLuminanceCutoff ? Colors.Black : Colors.White;
        var r = app.Resources;
        r["AccentColor"] = accent; r["AccentHoverColor"] = hover; r["AccentPressedColor"] = pressed; r["AccentSubtleColor"] = subtle;
        r["AccentOnColor"] = fg; r["FocusRingColor"] = accent;
        // Brushes are frozen so they can be shared and read from any thread without change
        // tracking.
        r["AccentBrush"] = Frozen(accent); r["AccentHoverBrush"] = Frozen(hover); r["AccentPressedBrush"] = Frozen(pressed);
        r["AccentSubtleBrush"] = Frozen(subtle); r["AccentOnBrush"] = Frozen(fg); r["FocusRingBrush"] = Frozen(accent);
        // 액센트 텍스트 — 표면(element fill)과 분리. 사용 표면(Subtle/App/Surface/Hover) 위에서
        // AA 통과하는 가장 가까운 스윕값. 색 자원으로 찾히는 표면만 후보에 넣는다.
        var backgrounds = new List<Color>(5) { subtle };
        // Keys that are missing or not a Color are skipped; the subtle fill is always a candidate.
        foreach (var key in new[] { "SurfaceSubtleColor", "SurfaceBackgroundColor", "SurfaceHoverColor", "AppBackgroundColor" })
            if (app.TryFindResource(key) is Color bg) backgrounds.Add(bg);
        var atext = ComputeAccentText(accent, ActualTheme == AppTheme.Dark, backgrounds);
        r["AccentTextColor"] = atext;
        r["AccentTextBrush"] = Frozen(atext);
    }

    /// <summary>액센트 텍스트 색상 — 원색을 시작으로 다크/라이트 기준색(흰색/검정) 쪽으로 2%씩 스윕하여
    /// 제시된 모든 배경에 대해 AA(4.5:1)를 "통과하는" 첫 색. 통과값이 없으면 기준색.</summary>
    internal static Color ComputeAccentText(Color accent, bool dark, IReadOnlyList<Color> backgrounds)
    {
        var target = dark ? Colors.White : Colors.Black;
        // 51 steps from i=0, the accent itself, to i=50, the pure target, in 2% steps.
        for (int i = 0; i <= 50; i++)
        {
            var c = Blend(accent, target, i / 50.0);
            bool ok = true;
            foreach (var bg in backgrounds)
                if (ContrastRatio(c, bg) < 4.5) { ok = false; break; }
            // Returns the first step that reaches 4.5:1 on every background, so the result stays
            // as close to the accent as possible.
            if (ok) return c;
        }
        // Reached only when even the pure target fails on some background.
        return target;
    }

    internal static double ContrastRatio(Color a, Color b)
    {
        // The standard sRGB linearisation with threshold 0.04045, divisor 12.92 and exponent 2.4.
        static double Lin(byte v) { double f = v / 255.0; return f <= 0.04045 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4); }
        static double Lum(Color g) => 0.2126 * Lin(g.R) + 0.7152 * Lin(g.G) + 0.0722 * Lin(g.B);
        var la = Lum(a); var lb = Lum(b);
        // Swapped so the lighter colour is on top; the ratio therefore runs from 1 to 21, with 21
        // for black against white.
        if (la < lb) (la, lb) = (lb, la);
        return (la + 0.05) / (lb + 0.05);
    }

    /// <summary>Color 리터럴 SolidColorBrush 생성(ApplyAccentColor 내부 자원 등록용).</summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private static Color Blend(Color from, Color to, double amount)
    {
        // Clamped so the byte casts below never overflow.
        amount = Math.Clamp(amount, 0d, 1d);
        return Color.FromRgb(
            (byte)(from.R + (to.R - from.R) * amount),
            (byte)(from.G + (to.G - from.G) * amount),
            (byte)(from.B + (to.B - from.B) * amount));
    }

    /// <summary>
    /// Weights raw 0..255 channels without linearisation, so this is a rough brightness and not the
    /// contrast luminance.
    /// </summary>
    private static double PerceivedLuminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    private static AppTheme Resolve(AppTheme preference) =>
        preference switch
        {
            AppTheme.System => IsSystemDarkMode() ? AppTheme.Dark : AppTheme.Light,
            _ => preference,
        };

    private void EnsureSystemEventsHooked(AppTheme preference)
    {
        lock (_hookLock)
        {
            _instance = this;
            // Hooking happens only when the first caller asks for System; a later switch to System
            // hooks then.
            if (_systemEventsHooked) return;
            if (preference != AppTheme.System) return;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChangedStatic;
            _systemEventsHooked = true;
        }
    }

    private static void OnUserPreferenceChangedStatic(object? sender, UserPreferenceChangedEventArgs e) =>
        _instance?.OnUserPreferenceChangedInstance(sender, e);

    private void OnUserPreferenceChangedInstance(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Light/dark app mode changes arrive in the General category.
        if (e.Category != UserPreferenceCategory.General) return;
        // The handler stays attached after leaving System, so this check keeps fixed Light or Dark
        // choices unchanged.
        if (CurrentPreference != AppTheme.System) return;
        ApplyTheme(AppTheme.System);
    }

    public static AppTheme ParsePreference(string? value, AppTheme fallback = AppTheme.Dark)
    {
        // "Auto" is an alias for System; empty or unknown text gives the fallback, which defaults
        // to Dark.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var trimmed = value.Trim();
        if (trimmed.Equals("System", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return AppTheme.System;
        if (trimmed.Equals("Light", StringComparison.OrdinalIgnoreCase)) return AppTheme.Light;
        if (trimmed.Equals("Dark", StringComparison.OrdinalIgnoreCase)) return AppTheme.Dark;
        return fallback;
    }

    public static string ToPreferenceString(AppTheme theme) => theme switch
    {
        AppTheme.System => "System",
        AppTheme.Light => "Light",
        _ => "Dark",
    };

    public static bool IsSystemInDarkMode() => IsSystemDarkMode();

    private static bool IsSystemDarkMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a value of another type falls through to false, meaning Light.
            if (key?.GetValue("AppsUseLightTheme") is int lightAppMode)
            {
                return lightAppMode == 0;
            }
        }
        catch (System.Security.SecurityException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.IsSystemDarkMode", $"레지스트리 보안 거부 — {ex.Message}"); }
        catch (UnauthorizedAccessException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.IsSystemDarkMode", $"레지스트리 권한 없음 — {ex.Message}"); }
        catch (IOException ex) { DorraTra.Core.Logging.DiagLog.Warn("ThemeManager.IsSystemDarkMode", $"레지스트리 IO 오류 — {ex.Message}"); }

        return false;
    }
}

/// <summary>모든 앱이 쓰는 테마 환경설정 스토어입니다. 앱 중립 + 앱별 키.
/// 경로: <c>%APPDATA%\DorraTra\&lt;appKey&gt;\theme_pref.txt</c>.
/// 호출자는 마이그레이션 콜백으로 옛 개체별 경로(예: <c>ClipNext\theme_pref.txt</c>)도 함께 읽을 수 있습니다.</summary>
public static class ThemePreferenceStore
{
    /// <summary>파일 시스템 안전 경로. 사용자 지정 루트는 옛 경로를 안 볼 테스트에서 사용합니다.</summary>
    public static string GetPath(string appKey, string? rootDirectory = null)
    {
        // Only an empty root falls back to the roaming folder, so tests can isolate files.
        var root = string.IsNullOrEmpty(rootDirectory) ? FlowFolders.RoamingRoot : rootDirectory;
        var key = string.IsNullOrWhiteSpace(appKey) ? "Default" : appKey.Trim();
        // 앱키 안전화(☆). 예약 디바이스명은 GetInvalidFileNameChars에 없어 이름 단계에서는 못 막으므로
        // 부트스트랩의 FlowFolders.ValidateAppKey가 Action 실행 *전에* 검사한다(한 곳 진입점).
        foreach (var c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
        return Path.Combine(root, "DorraTra", key, "theme_pref.txt");
    }

    /// <summary>현재 경로에서 읽습니다. 없으면 <paramref name="legacyReader"/>로 옛 경로를 시도해 성공 시 새 경로에 보존합니다.
    /// 파일/읽기 실패는 조용히 삼키고 null(=기본값)로 떨어집니다 — 읽기 실패는 둘 다 없는 것처럼 보이지만 진단.</summary>
    public static AppTheme? Load(string appKey, Func<AppTheme?>? legacyReader = null, string? rootDirectory = null)
    {
        var path = GetPath(appKey, rootDirectory);
        try
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path).Trim();
                // Unknown text does not return here; it continues to the legacy reader and then to
                // null.
                if (TryParse(text, out var t)) return t;
                // 값은 읽었지만 해석 불가 — 손상·옛 포맷. 아래에서 옛 경로/기본값으로 넘어가되 근거를 남긴다.
                DiagLog.Info("ThemePreferenceStore", $"{path}: 알 수 없는 값 '{text}' — 옛 위치·기본값으로");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ThemePreferenceStore.Load", $"{path}: {ex.GetType().Name}: {ex.Message}");
        }

        if (legacyReader is not null)
        {
            AppTheme? legacy = null;
            try
            {
                legacy = legacyReader();
            }
            catch (Exception ex)
            {
                // 옛 위치 읽기 실패도 근거를 남겨, 테마가 갑자기 기본값으로 돌아간 흔적을 잡는다.
                DiagLog.Warn("ThemePreferenceStore.Legacy", $"{appKey}: {ex.GetType().Name}: {ex.Message}");
            }
            if (legacy is { } theme)
            {
                // A legacy value is copied to the new path so later loads skip the legacy reader;
                // a failed save still returns the value.
                Save(appKey, theme, rootDirectory);
                return theme;
            }
        }

        return null;
    }

    /// <summary>선택을 지정된 앱 키로 저장합니다 — <c>%APPDATA%\DorraTra\&lt;appKey&gt;\theme_pref.txt</c>.
    /// 원자 쓰기(<c>AtomicFile.WriteAllText</c>)라 크래시에도 반쯤 쓰인 파일을 남기지 않는다.
    /// 실패는 삼키고 false를 돌리되 진단에 근거를 남긴다.</summary>
    public static bool Save(string appKey, AppTheme theme, string? rootDirectory = null)
    {
        var path = GetPath(appKey, rootDirectory);
        try
        {
            AtomicFile.WriteAllText(path, ThemeManager.ToPreferenceString(theme));
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ThemePreferenceStore.Save", $"{path}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>텍스트를 파싱합니다 — 알 수 없으면 false를 돌려 허위 유도(ParsePreference의 Dark 기본값)를 피한다.</summary>
    public static bool TryParse(string? text, out AppTheme theme)
    {
        // Output is Dark whenever false is returned; callers must check the result, not the value.
        theme = AppTheme.Dark;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (!t.Equals("System", StringComparison.OrdinalIgnoreCase)
            && !t.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            && !t.Equals("Light", StringComparison.OrdinalIgnoreCase)
            && !t.Equals("Dark", StringComparison.OrdinalIgnoreCase))
            return false;
        // Only accepted words reach ParsePreference, so its Dark fallback is never used here.
        theme = ThemeManager.ParsePreference(t, AppTheme.Dark);
        return true;
    }
}
