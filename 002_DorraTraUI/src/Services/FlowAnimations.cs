using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using DorraTra.Core.Paths;

namespace DorraTra.UI.Services;

/// <summary>
/// 움직임 토큰 값을 뷰가 묶는 공개 표면이다. 각 키의 기본값은 켬이며, 값이 바뀌면
/// PropertyChanged 를 알린다.
/// <para>
/// 사용자 설정(Preference)은 motion_pref.txt 에 한 줄로 저장되고, EnsureMotionLoaded 가
/// 처음 한 번 LoadPref/ApplyPreference 로 값을 채운다.
/// </para>
/// </summary>
public sealed class FlowAnimations : INotifyPropertyChanged
{
    /// <summary>앱의 공용 움직임 설정.</summary>
    public static FlowAnimations Default { get; } = new();

    // EnsureMotionLoaded 1회 적재 플래그.
    private bool _motionLoaded;
    /// <summary>
    /// Each token starts on; SetAll changes them together, and Set raises PropertyChanged only for
    /// the ones whose value actually changes.
    /// </summary>
    public bool Tab { get => _tab; set => Set(ref _tab, value); } private bool _tab = true;
    public bool Sidebar { get => _sidebar; set => Set(ref _sidebar, value); } private bool _sidebar = true;
    public bool Button { get => _button; set => Set(ref _button, value); } private bool _button = true;
    public bool Segmented { get => _segmented; set => Set(ref _segmented, value); } private bool _segmented = true;
    public bool Input { get => _input; set => Set(ref _input, value); } private bool _input = true;
    public bool Slider { get => _slider; set => Set(ref _slider, value); } private bool _slider = true;
    public bool Expander { get => _expander; set => Set(ref _expander, value); } private bool _expander = true;
    public bool List { get => _list; set => Set(ref _list, value); } private bool _list = true;
    public bool Toast { get => _toast; set => Set(ref _toast, value); } private bool _toast = true;
    public bool Dialog { get => _dialog; set => Set(ref _dialog, value); } private bool _dialog = true;
    public bool Loading { get => _loading; set => Set(ref _loading, value); } private bool _loading = true;
    public bool HoverLift { get => _hoverLift; set => Set(ref _hoverLift, value); } private bool _hoverLift = true;
    public bool CheckDraw { get => _checkDraw; set => Set(ref _checkDraw, value); } private bool _checkDraw = true;
    public bool Shake { get => _shake; set => Set(ref _shake, value); } private bool _shake = true;
    public bool Toggle { get => _toggle; set => Set(ref _toggle, value); } private bool _toggle = true;
    public bool Chip { get => _chip; set => Set(ref _chip, value); } private bool _chip = true;
    public bool Banner { get => _banner; set => Set(ref _banner, value); } private bool _banner = true;
    public bool Notification { get => _notification; set => Set(ref _notification, value); } private bool _notification = true;
    public bool Popup { get => _popup; set => Set(ref _popup, value); } private bool _popup = true;

    // 설정 파일 경로: RoamingRoot\DorraTra\motion_pref.txt, 내용은 소문자 'on'/'off'/'system' 한 줄.
    public static string MotionPrefPath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "motion_pref.txt");

    /// <summary>
    /// Starts true to match the initial On preference, so the tokens are consistent before
    /// EnsureMotionLoaded runs.
    /// </summary>
    private bool _motionEnabled = true;

    /// <summary>
    /// 시스템 설정(SystemParameters.ClientAreaAnimation)에 따른 움직임 허용 여부.
    /// 조회에 실패하면 로그를 남기고 true 를 돌려준다.
    /// </summary>
    public static bool OsMotionAllowed
    {
        get
        {
            try
            {
                // Read fresh on every access, so a System preference follows the OS setting only
                // when ApplyPreference runs again.
                return SystemParameters.ClientAreaAnimation;
            }
            catch (Exception ex)
            {
                DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowAnimations), $"ClientAreaAnimation 조회 실패: {ex.Message}");
                // A failed query counts as motion allowed, matching the On default used everywhere
                // else.
                return true;
            }
        }
    }

    /// <summary>
    /// 사용자 선택 모션 설정 — 변경 시 저장(SavePref)하고 MotionEnabled 를 다시 계산한다.
    /// </summary>
    public FlowMotionPreference Preference
    {
        get => _preference;
        set
        {
            // The field is set before saving and applying, so a handler reacting to MotionEnabled
            // already sees the new Preference.
            _preference = value;
            // The value is saved even when it equals the current one; a save failure is only
            // logged and the change still applies.
            SavePref(value);
            ApplyPreference(value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Preference)));
        }
    }

    // 사용자 선택 모션 설정 — 초기값 On.
    private FlowMotionPreference _preference = FlowMotionPreference.On;

    /// <summary>
    /// Preference 에서 파생된 값 — true 면 토큰 전부 켬, false 면 전부 끄고
    /// 공용 Duration 토큰(DurationFast/Base/Slow)을 Zero 로 덮는다.
    /// </summary>
    public bool MotionEnabled
    {
        get => _motionEnabled;
        // Setting true or false stores an explicit On or Off, so assigning here replaces a System
        // preference.
        set
        {
            // 설정은 Preference 를 거쳐 On/Off 로 바꾼다.
            Preference = value ? FlowMotionPreference.On : FlowMotionPreference.Off;
        }
    }

    /// <summary>
    /// 저장된 설정을 한 번만 읽어 적용한다.
    /// </summary>
    public void EnsureMotionLoaded()
    {
        if (_motionLoaded)
            return;
        // The flag is set before loading, so a throw from ApplyPreference still blocks a second
        // attempt.
        _motionLoaded = true;

        // The backing field is written directly so loading does not write the file back through
        // SavePref.
        _preference = LoadPref();
        ApplyPreference(_preference);
    }

    /// <summary>
    /// Preference → MotionEnabled 계산(System 이면 OsMotionAllowed) + 토큰 일괄 반영 + 공용
    /// Duration 토큰 처리.
    /// </summary>
    private void ApplyPreference(FlowMotionPreference pref)
    {
        // Any value other than Off and On, System included, defers to the OS setting.
        bool v = pref switch
        {
            FlowMotionPreference.Off => false,
            FlowMotionPreference.On => true,
            _ => OsMotionAllowed,
        };
        _motionEnabled = v;
        SetAll(v);
        ApplyDurationTokens(v);

        // Raised even when the value did not change, so bindings always re-read it after an apply.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MotionEnabled)));
    }

    /// <summary>
    /// 공용 Duration 토큰(DurationFast/Base/Slow) — 움직임을 끄면 Application.Resources 에 Zero 로
    /// 덮고, 켜면 그 덮음을 지워 원래 정의된 값으로 돌아가게 한다.
    /// </summary>
    private static void ApplyDurationTokens(bool enabled)
    {
        Application? app = Application.Current;
        // Without a running Application there are no resources to override, so only the tokens
        // change.
        if (app is null)
            return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Resources must be changed on the UI thread; a synchronous Invoke makes the override
            // visible before ApplyPreference returns.
            app.Dispatcher.Invoke(() => ApplyDurationTokens(enabled));
            return;
        }

        if (enabled)
        {
            // Removing the app-level keys lets lookups fall back to definitions elsewhere in the
            // resource tree; nothing is removed that was not added here.
            app.Resources.Remove("DurationFast");
            app.Resources.Remove("DurationBase");
            app.Resources.Remove("DurationSlow");
        }
        else
        {
            Duration zero = new(TimeSpan.Zero);
            app.Resources["DurationFast"] = zero;
            app.Resources["DurationBase"] = zero;
            app.Resources["DurationSlow"] = zero;
        }
    }

    /// <summary>
    /// motion_pref.txt 에서 FlowMotionPreference 를 읽는다 — 미존재/읽기 실패/잘못된 값
    /// → FlowMotionPreference.On.
    /// </summary>
    public static FlowMotionPreference LoadPref()
    {
        try
        {
            if (!File.Exists(MotionPrefPath))
                return FlowMotionPreference.On;

            // Surrounding whitespace and case are ignored, so " OFF\n" reads as Off.
            string raw = File.ReadAllText(MotionPrefPath).Trim().ToLowerInvariant();
            return raw switch
            {
                "on" => FlowMotionPreference.On,
                "off" => FlowMotionPreference.Off,
                "system" => FlowMotionPreference.System,
                _ => FlowMotionPreference.On,
            };
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn("FlowAnimations.LoadPref", ex.Message ?? "");
            return FlowMotionPreference.On;
        }
    }

    /// <summary>motion_pref.txt 에 FlowMotionPreference 를 저장한다 — 실패는 로그만 남긴다.</summary>
    public static void SavePref(FlowMotionPreference pref)
    {
        try
        {
            string path = MotionPrefPath;
            string value = pref switch
            {
                FlowMotionPreference.On => "on",
                FlowMotionPreference.Off => "off",
                _ => "system",
            };
            // The value is written without a newline, giving a file that holds exactly "on", "off"
            // or "system".
            DorraTra.Core.IO.AtomicFile.WriteAllText(path, value);
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowAnimations), $"모션 설정 저장 실패 — {MotionPrefPath}: {ex.GetType().Name}: {ex.Message}");
            DorraTra.Core.Logging.DiagLog.Warn("FlowAnimations.SavePref", ex.Message ?? "");
        }
    }

    /// <summary>토큰 일괄 설정.</summary>
    public void SetAll(bool value)
    {
        Tab = value;
        Sidebar = value;
        Button = value;
        Segmented = value;
        Input = value;
        Slider = value;
        Expander = value;
        List = value;
        Toast = value;
        Dialog = value;
        Loading = value;
        HoverLift = value;
        CheckDraw = value;
        Shake = value;
        Toggle = value;
        Chip = value;
        Banner = value;
        Notification = value;
        Popup = value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so no event fires for an unchanged token.
        if (field == value)
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
