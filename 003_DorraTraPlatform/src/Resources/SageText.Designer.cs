namespace DorraTra.Platform.Resources;

/// <summary>
/// 온디바이스 AI “세이지” 사용자 노출 문구의 강력한 형식 리소스 클래스.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCode]
public static class SageText {
    
    private static global::System.Resources.ResourceManager? _rm;
    
    /// <summary>
    /// Returns the cached ResourceManager instance used by this class.
    /// </summary>
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            return _rm ??= new global::System.Resources.ResourceManager("DorraTra.Platform.Resources.SageText", typeof(SageText).Assembly);
        }
    }
    
    /// <summary>
    /// Overrides the current thread's CurrentUICulture property for all
    /// resource lookups using this strongly typed resource class.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    private static string G(string key) => ResourceManager.GetString(key, Culture) ?? key;

    /// <summary>설치되지 않음.</summary>
    public static string Sage_NotInstalled => G("Sage_NotInstalled");

    /// <summary>API 꺼짐.</summary>
    public static string Sage_ApiDisabled => G("Sage_ApiDisabled");

    /// <summary>실행 파일 없음.</summary>
    public static string Sage_ExeMissing => G("Sage_ExeMissing");

    /// <summary>포트에 세이지가 아닌 프로세스(서식 문자열).</summary>
    public static string Sage_ApiPortNotSageFormat => G("Sage_ApiPortNotSageFormat");

    /// <summary>요청이 너무 긺.</summary>
    public static string Sage_PromptTooLong => G("Sage_PromptTooLong");

    /// <summary>이미지 편집에는 앱이 필요함.</summary>
    public static string Sage_ImageEditNeedsApp => G("Sage_ImageEditNeedsApp");

    /// <summary>파이프가 닫힘.</summary>
    public static string Sage_PipeClosed => G("Sage_PipeClosed");

    /// <summary>API 도달 불가(서식 문자열).</summary>
    public static string Sage_ApiUnreachableFormat => G("Sage_ApiUnreachableFormat");

    /// <summary>인증 실패.</summary>
    public static string Sage_Unauthorized => G("Sage_Unauthorized");

    /// <summary>서버 오류(서식 문자열).</summary>
    public static string Sage_ServerErrorFormat => G("Sage_ServerErrorFormat");

    /// <summary>실행 실패(서식 문자열).</summary>
    public static string Sage_FailedFormat => G("Sage_FailedFormat");

    /// <summary>응답 시간 초과(서식 문자열).</summary>
    public static string Sage_TimeoutFormat => G("Sage_TimeoutFormat");

    /// <summary>CLI 호출 실패(서식 문자열).</summary>
    public static string Sage_CliFailedFormat => G("Sage_CliFailedFormat");

    /// <summary>빈 답변.</summary>
    public static string Sage_EmptyAnswer => G("Sage_EmptyAnswer");

    /// <summary>이미지 첨부 미지원.</summary>
    public static string Sage_ImageNotSupported => G("Sage_ImageNotSupported");

    /// <summary>사용 중.</summary>
    public static string Sage_Busy => G("Sage_Busy");

    /// <summary>모델 없음.</summary>
    public static string Sage_NoModel => G("Sage_NoModel");

    /// <summary>클라우드 답변 거절.</summary>
    public static string Sage_CloudRefused => G("Sage_CloudRefused");

    /// <summary>정책으로 꺼짐.</summary>
    public static string Sage_DisabledByPolicy => G("Sage_DisabledByPolicy");

    /// <summary>웹 정책으로 꺼짐.</summary>
    public static string Sage_DisabledByWebPolicy => G("Sage_DisabledByWebPolicy");

    /// <summary>음성 변환에는 앱이 필요함.</summary>
    public static string Sage_TranscribeNeedsApp => G("Sage_TranscribeNeedsApp");

    /// <summary>음성 변환 결과가 비었음.</summary>
    public static string Sage_TranscribeEmpty => G("Sage_TranscribeEmpty");

    /// <summary>음성 변환을 위해 세이지 업데이트 필요.</summary>
    public static string Sage_TranscribeUpdateSage => G("Sage_TranscribeUpdateSage");

    /// <summary>형식이 올바르지 않음(서식 문자열).</summary>
    public static string Sage_FormatInvalidFormat => G("Sage_FormatInvalidFormat");

    /// <summary>사용자가 중단함.</summary>
    public static string Sage_Cancelled => G("Sage_Cancelled");

    /// <summary>허용되지 않은 원격 주소(서식 문자열).</summary>
    public static string Sage_RemoteAddressRefusedFormat => G("Sage_RemoteAddressRefusedFormat");

    /// <summary>경로 표시: 파이프.</summary>
    public static string Via_Pipe => G("Via_Pipe");

    /// <summary>경로 표시: API.</summary>
    public static string Via_Api => G("Via_Api");

    /// <summary>경로 표시: CLI.</summary>
    public static string Via_Cli => G("Via_Cli");

    /// <summary>선택지 줄(서식 문자열).</summary>
    public static string Prompt_ChoicesFormat => G("Prompt_ChoicesFormat");

    /// <summary>숫자만 입력 안내.</summary>
    public static string Prompt_NumberOnly => G("Prompt_NumberOnly");

    /// <summary>형식 안내(서식 문자열).</summary>
    public static string Prompt_SchemaFormat => G("Prompt_SchemaFormat");

    /// <summary>재시도 안내(서식 문자열).</summary>
    public static string Prompt_RetryFormat => G("Prompt_RetryFormat");

    /// <summary>답변 언어 지시.</summary>
    public static string Prompt_AnswerLanguage => G("Prompt_AnswerLanguage");

    /// <summary>가림 표시 문구.</summary>
    public static string Redact_Mask => G("Redact_Mask");
}
