namespace DorraTra.Platform.Resources;

/// <summary>
/// 명령줄 도움말 문구의 강력한 형식 리소스 클래스.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCode]
public static class CliText {
    
    private static global::System.Resources.ResourceManager? _rm;
    
    /// <summary>
    /// Returns the cached ResourceManager instance used by this class.
    /// </summary>
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            return _rm ??= new global::System.Resources.ResourceManager("DorraTra.Platform.Resources.CliText", typeof(CliText).Assembly);
        }
    }
    
    /// <summary>
    /// Overrides the current thread's CurrentUICulture property for all
    /// resource lookups using this strongly typed resource class.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

    /// <summary>공통 옵션 표.</summary>
    public static string Cli_CommonOptions => G("Cli_CommonOptions");

    /// <summary>공통 종료 코드 표.</summary>
    public static string Cli_ExitCodesCommon => G("Cli_ExitCodesCommon");

    /// <summary>앱 종료 코드 표(서식 문자열).</summary>
    public static string Cli_ExitCodesAppFormat => G("Cli_ExitCodesAppFormat");

    /// <summary>알 수 없는 명령 오류(서식 문자열).</summary>
    public static string Cli_UnknownCommandFormat => G("Cli_UnknownCommandFormat");

    /// <summary>PowerShell 사용 팁(서식 문자열).</summary>
    public static string Cli_PowerShellTipFormat => G("Cli_PowerShellTipFormat");
}
