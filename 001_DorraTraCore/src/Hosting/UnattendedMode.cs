using DorraTra.Core.Paths;

namespace DorraTra.Core.Hosting;

/// <summary>
/// 무인 실행 판정 — 화면 앞에 사람이 없다고 보고 모달·UAC 처럼 사람을 기다리는 일을 피한다.
/// 실행할 때 한 번 판정한다.
/// </summary>
public static class UnattendedMode
{
    /// <summary>명령줄 스위치 — 작업 스케줄러·자동화가 붙여 실행한다.</summary>
    public const string Switch = "--unattended";

    /// <summary>같은 뜻의 환경 변수(값 <c>1</c> 또는 <c>true</c>).</summary>
    public const string EnvironmentVariable = "FLOW_UNATTENDED";

    /// <summary>이 PC 를 무인 PC 로 두는 표시 파일(교육실·키오스크) — ProgramData\FlowSuite 아래.</summary>
    public const string PcFlagFileName = "unattended-pc.flag";

    private static readonly Lazy<bool> _explicit = new(DetectExplicit);
    private static readonly Lazy<bool> _pc = new(DetectPc);

    /// <summary>이 실행이 무인으로 시작됐는가(스위치나 환경 변수).</summary>
    public static bool IsExplicit => _explicit.Value;

    /// <summary>이 PC 가 무인 PC 로 표시돼 있는가.</summary>
    public static bool IsUnattendedPc => _pc.Value;

    /// <summary>어느 쪽이든 무인이거나, 대화형 세션이 아니거나(서비스 등), CI 가 돌리는가(환경 변수 CI).</summary>
    public static bool IsActive => IsExplicit || IsUnattendedPc || !Environment.UserInteractive
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CI"));

    /// <summary>표시 파일의 경로.</summary>
    public static string PcFlagPath => Path.Combine(FlowFolders.ProgramData, "FlowSuite", PcFlagFileName);

    private static bool DetectExplicit()
    {
        if (Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)))
            return true;
        var env = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
        return env is "1" || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool DetectPc() => File.Exists(PcFlagPath);
}
