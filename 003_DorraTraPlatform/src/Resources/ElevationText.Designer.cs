namespace DorraTra.Platform.Resources;

/// <summary>
/// 관리자 권한 작업(권한 상승) 문구의 강력한 형식 리소스 클래스.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCode]
public static class ElevationText {
    
    private static global::System.Resources.ResourceManager? _rm;
    
    /// <summary>
    /// Returns the cached ResourceManager instance used by this class.
    /// </summary>
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            return _rm ??= new global::System.Resources.ResourceManager("DorraTra.Platform.Resources.ElevationText", typeof(ElevationText).Assembly);
        }
    }
    
    /// <summary>
    /// Overrides the current thread's CurrentUICulture property for all
    /// resource lookups using this strongly typed resource class.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

    public static string F(string format, params object?[] args)
        => string.Format(global::System.Globalization.CultureInfo.CurrentCulture, format, args);

    /// <summary>확인 대화상자 제목.</summary>
    public static string Elev_ConfirmTitle => G("Elev_ConfirmTitle");

    /// <summary>확인 대화상자 본문(서식 문자열).</summary>
    public static string Elev_ConfirmFormat => G("Elev_ConfirmFormat");

    /// <summary>완료 알림.</summary>
    public static string Elev_Done => G("Elev_Done");

    /// <summary>시간 초과 알림.</summary>
    public static string Elev_TimedOut => G("Elev_TimedOut");

    /// <summary>UAC 거절 알림.</summary>
    public static string Elev_UacDeclined => G("Elev_UacDeclined");

    /// <summary>시작 실패(서식 문자열).</summary>
    public static string Elev_StartFailedFormat => G("Elev_StartFailedFormat");

    /// <summary>실패(서식 문자열).</summary>
    public static string Elev_FailedFormat => G("Elev_FailedFormat");

    /// <summary>알 수 없는 작업(서식 문자열).</summary>
    public static string Elev_UnknownOpFormat => G("Elev_UnknownOpFormat");

    /// <summary>잘못된 인자(서식 문자열).</summary>
    public static string Elev_InvalidArgsFormat => G("Elev_InvalidArgsFormat");

    /// <summary>무인 실행에 스테이션 없음(서식 문자열).</summary>
    public static string Elev_UnattendedNoStationFormat => G("Elev_UnattendedNoStationFormat");

    /// <summary>파괴적 명령은 파이프로 위임하지 않음.</summary>
    public static string Elev_DestructiveNotViaPipe => G("Elev_DestructiveNotViaPipe");

    /// <summary>파괴적 명령은 허브 전용(서식 문자열).</summary>
    public static string Elev_DestructiveHubOnlyFormat => G("Elev_DestructiveHubOnlyFormat");

    /// <summary>비대화 환경 차단(서식 문자열).</summary>
    public static string Elev_NonInteractiveFormat => G("Elev_NonInteractiveFormat");

    /// <summary>스테이션 무응답.</summary>
    public static string Elev_StationNoAnswer => G("Elev_StationNoAnswer");

    /// <summary>스테이션 오류(서식 문자열).</summary>
    public static string Elev_StationErrorFormat => G("Elev_StationErrorFormat");

    /// <summary>서비스 작업 한 줄(서식 문자열).</summary>
    public static string Elev_Op_ServiceFormat => G("Elev_Op_ServiceFormat");

    /// <summary>동사: 시작.</summary>
    public static string Elev_Action_Start => G("Elev_Action_Start");

    /// <summary>동사: 중지.</summary>
    public static string Elev_Action_Stop => G("Elev_Action_Stop");

    /// <summary>동사: 재시작.</summary>
    public static string Elev_Action_Restart => G("Elev_Action_Restart");

    /// <summary>IPv6 작업 한 줄(켜기).</summary>
    public static string Elev_Op_Ipv6On => G("Elev_Op_Ipv6On");

    /// <summary>IPv6 작업 한 줄(끄기).</summary>
    public static string Elev_Op_Ipv6Off => G("Elev_Op_Ipv6Off");

    /// <summary>Tailscale 설정 작업 한 줄(서식 문자열).</summary>
    public static string Elev_Op_TailscaleSetFormat => G("Elev_Op_TailscaleSetFormat");

    /// <summary>Dokan 작업 이름.</summary>
    public static string Elev_Op_Dokan => G("Elev_Op_Dokan");

    /// <summary>Dokan 이미 최신(서식 문자열).</summary>
    public static string Elev_Dokan_AlreadyCurrentFormat => G("Elev_Dokan_AlreadyCurrentFormat");

    /// <summary>Dokan 제거 실패(서식 문자열).</summary>
    public static string Elev_Dokan_UninstallFailedFormat => G("Elev_Dokan_UninstallFailedFormat");

    /// <summary>재부팅 후 설치 안내.</summary>
    public static string Elev_Dokan_RebootThenInstall => G("Elev_Dokan_RebootThenInstall");

    /// <summary>재부팅 필요 안내.</summary>
    public static string Elev_Dokan_RebootRequired => G("Elev_Dokan_RebootRequired");

    /// <summary>원격 제어 프로그램 작업 한 줄(서식 문자열).</summary>
    public static string Elev_Op_RemoteAppFormat => G("Elev_Op_RemoteAppFormat");

    /// <summary>동사: 설치.</summary>
    public static string Elev_Action_Install => G("Elev_Action_Install");

    /// <summary>동사: 제거.</summary>
    public static string Elev_Action_Uninstall => G("Elev_Action_Uninstall");

    /// <summary>Windows 기능 작업 한 줄(서식 문자열).</summary>
    public static string Elev_Op_WindowsCapabilityFormat => G("Elev_Op_WindowsCapabilityFormat");

    /// <summary>관리자 경유 고지(서식 문자열).</summary>
    public static string Elev_ViaAdminFormat => G("Elev_ViaAdminFormat");

    /// <summary>자체 호스트 실패(서식 문자열).</summary>
    public static string Elev_SelfHostFailedFormat => G("Elev_SelfHostFailedFormat");
}
