using System.ComponentModel;
using System.Resources;

namespace DorraTra.Platform.I18n;

public sealed class LocalizedStrings : INotifyPropertyChanged
{
    public static LocalizedStrings Instance { get; } = new();

    /// <summary>
    /// Lookup order is app resources, then each plugin manager in registration order, then the
    /// shared interface resources; the first non-empty string wins and the key itself is returned
    /// when none match.
    /// </summary>
    private static ResourceManager? _appResourceManager;
    /// <summary>
    /// Replaced by a new array on every registration rather than mutated, so the indexer can
    /// enumerate the current array without taking LibraryGate.
    /// </summary>
    private static ResourceManager[] _libraryResourceManagers = Array.Empty<ResourceManager>();
    private static readonly object LibraryGate = new();
    private static ResourceManager? _uiFallbackResourceManager;

    private LocalizedStrings()
    {
        // 프로세스당 1회 구독 — LocalizedStrings 는 프로세스 수명 단일 인스턴스(static Instance) 이므로
        // 창을 닫았다 다시 열어도 구독이 쌓이지 않는다.
        // 창 단위 정확한 해제는 LocalizedTextExtensions 의 확장 헬퍼가 담당한다.
        LanguageService.LanguageChanged += (_, _) => OnLanguageChanged();

        // LibraryText 로컬라이저가 아직 없으면 싱글턴 인스턴스를 만드는 이 순간 주입해 라이브러리 문구를 LocalizedStrings 로 라우팅한다.
        if (DorraTra.Core.Text.LibraryText.Localizer is null)
            DorraTra.Core.Text.LibraryText.Localizer = key => this[key];
    }

    public static void RegisterAppResourceManager(ResourceManager rm)
    {
        _appResourceManager = rm;
        Instance.OnLanguageChanged();
    }

    /// <summary>
    /// 라이브러리(plugin) 자체 resource manager 를 등록한다.
    /// app RM 다음 순서로 폴백 체인에 추가한다.
    /// </summary>
    public static void RegisterLibraryResourceManager(ResourceManager rm)
    {
        ArgumentNullException.ThrowIfNull(rm);
        lock (LibraryGate)
        {
            // Registering the same manager twice is a no-op, so repeated plugin loads do not
            // duplicate it in the chain.
            if (Array.IndexOf(_libraryResourceManagers, rm) >= 0) return;
            _libraryResourceManagers = _libraryResourceManagers.Append(rm).ToArray();
        }
        // Raised outside the lock so bound text refreshes without holding LibraryGate during
        // binding updates.
        Instance.OnLanguageChanged();
    }

    public static void RegisterUIResourceManager(ResourceManager rm)
    {
        _uiFallbackResourceManager = rm;
        Instance.OnLanguageChanged();
    }

    /// <summary>번역 키가 미등록일 때(키 자체가 폴백으로 돌아오는 경우) koreanDefault 를 돌려준다.
    /// 플러그인 표시명 등 Library 쪽 호출부 가시 문자열의 안전 폴백 헬퍼 — TP-HT영구-015.</summary>
    public static string TOr(string key, string koreanDefault)
    {
        // Empty or echoed-key results mean no resource has the key, so the caller's default is
        // used instead.
        var v = Instance[key];
        return string.IsNullOrEmpty(v) || v == key ? koreanDefault : v;
    }

    public static string FOr(string key, string koreanDefaultFormat, params object[] args)
    {
        // A translation whose placeholders do not match args throws FormatException; the default
        // format is then tried, and a fault there still propagates.
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, TOr(key, koreanDefaultFormat), args); }
        catch (FormatException) { return string.Format(System.Globalization.CultureInfo.CurrentCulture, koreanDefaultFormat, args); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnLanguageChanged()
    {
        // "Item[]" tells WPF that every indexer binding is stale, so all {L} bindings re-read
        // their key at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public string this[string key]
    {
        get
        {
            // Null or empty keys yield an empty string rather than echoing the key.
            if (string.IsNullOrEmpty(key)) return "";
            // Resolved per call, so a culture switch takes effect on the next read without
            // re-registering managers.
            var culture = Thread.CurrentThread.CurrentUICulture;

            try
            {
                var v = _appResourceManager?.GetString(key, culture);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            catch { }

            // 라이브러리(plugin) manager 들 — 첫 매치 반환.
            foreach (var lib in _libraryResourceManagers)
            {
                try
                {
                    var v = lib.GetString(key, culture);
                    if (!string.IsNullOrEmpty(v)) return v;
                }
                catch (Exception ex) when (ex is MissingManifestResourceException or InvalidOperationException)
                {
                    // Only missing-resource and invalid-operation failures are logged and skipped;
                    // any other exception escapes the indexer.
                    DorraTra.Core.Logging.DiagLog.Warn("LocalizedStrings", $"모듈 문구 찾기 실패({key}): " + ex.Message);
                }
            }

            try
            {
                var v = _uiFallbackResourceManager?.GetString(key, culture);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            catch { }

            return key;
        }
    }
}

/// <summary>
/// XAML 마크업 확장 — 번역 키를 문자열 리터럴이 아닌 {Binding Source={x:Static
/// i:LocalizedStrings.Instance}, Path=[&lt;key&gt;]} 로 해석시킨다. LocalizedStrings.PropertyChanged
/// 의 "Item[]" 신호로 언어 전환 시 실시간 갱신된다.
/// Key(default) 가 인덱서를 표준 경로로 Path 한다. Arg 를 지정하면 MultiBinding + string.Format.
/// </summary>
[System.Windows.Markup.MarkupExtensionReturnTypeAttribute(typeof(object))]
public sealed class LExtension : System.Windows.Markup.MarkupExtension
{
    public string Key { get; set; } = "";

    public LExtension() { }
    public LExtension(string key) { Key = key; }

    public System.Windows.Data.BindingBase? Arg { get; set; }

    public override object ProvideValue(System.IServiceProvider serviceProvider)
    {
        // The path indexes the singleton with the key, e.g. Key "Ok" binds to "[Ok]", re-evaluated
        // on each "Item[]" notification.
        var keyBinding = new System.Windows.Data.Binding($"[{Key}]")
        {
            Source = LocalizedStrings.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
        };
        if (Arg is null)
            return keyBinding.ProvideValue(serviceProvider);
        // With Arg the translated string is the format and the Arg value fills {0}.
        return new System.Windows.Data.MultiBinding
        {
            Converter = LFormatConverter.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
            Bindings = { keyBinding, Arg },
        }.ProvideValue(serviceProvider);
    }
}

public sealed class LFormatConverter : System.Windows.Data.IMultiValueConverter
{
    public static readonly LFormatConverter Instance = new();
    public object Convert(object?[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Until the key binding yields a string, an empty string is shown instead of a partly
        // built text.
        if (values is not { Length: > 0 } || values[0] is not string fmt) return "";
        try { return string.Format(culture, fmt, values.Skip(1).ToArray()); }
        catch { return fmt; }
    }
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// ViewModel 에 INotifyPropertyChanged 없이 표시 문자열만 가진 경우에도
/// 언어 변경 시 강제 재적용되도록 하는 헬퍼 — TP-HT영구-007 중 LocaleText 항목.
/// 창은 Closed 에서, FrameworkElement 는 Loaded/Unloaded 에 맞물려 구독을 붙이고 끊는다.
/// 재사용 UserControl(DataTemplate 조각) 도 Loaded/Unloaded 로 끊고 다시 붙여 leak 없이 새 내용으로 다시 그린다.
/// </summary>
public static class LocalizedTextExtensions
{
    public static void HookLocalizedText(this System.Windows.Window window, Action apply)
    {
        if (window is null || apply is null) return;
        try { apply(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("HookLocalizedText", "initial apply: " + ex.Message); }

        EventHandler<string> handler = (_, _) =>
        {
            // LanguageChanged may be raised off the UI thread, so apply is marshalled to the
            // window's dispatcher.
            try { window.Dispatcher.Invoke(apply); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("HookLocalizedText", "re-apply: " + ex.Message); }
        };

        LanguageService.LanguageChanged += handler;

        // Removing the handler on Closed keeps the static event from holding the closed window
        // alive.
        window.Closed += (_, _) => LanguageService.LanguageChanged -= handler;
    }

    public static void HookLocalizedText(this System.Windows.FrameworkElement element, Action apply)
    {
        if (element is null || apply is null) return;
        try { apply(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("HookLocalizedText", "initial apply: " + ex.Message); }

        EventHandler<string> handler = (_, _) =>
        {
            try { element.Dispatcher.Invoke(apply); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("HookLocalizedText", "re-apply: " + ex.Message); }
        };

        // Guards against double subscription when Loaded fires after the initial Subscribe call.
        var subscribed = false;
        void Subscribe()
        {
            if (subscribed) return;
            LanguageService.LanguageChanged += handler;
            subscribed = true;
        }
        void Unsubscribe()
        {
            if (!subscribed) return;
            LanguageService.LanguageChanged -= handler;
            subscribed = false;
        }

        // Subscribes immediately because the element may already be loaded and get no further
        // Loaded event.
        Subscribe();
        element.Loaded += (_, _) =>
        {
            var wasSubscribed = subscribed;
            Subscribe();
            // Text may have gone stale while unloaded and unsubscribed, so it is reapplied only on
            // re-attachment.
            if (!wasSubscribed) { try { apply(); } catch (Exception ex2) { DorraTra.Core.Logging.DiagLog.Warn("HookLocalizedText", "re-attach apply: " + ex2.Message); } }
        };
        element.Unloaded += (_, _) => Unsubscribe();
    }
}
