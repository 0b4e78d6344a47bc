namespace DorraTra.Platform.Ai;

/// <summary>FlowSage 로컬 API 접속 정보(<c>http://127.0.0.1:포트/v1</c>, 키는 풀린 평문 또는 null).</summary>
public sealed record SageEndpoint(string BaseUrl, string? ApiKey, int Port);

/// <summary>settings.json 에서 읽은 것 — 로컬 API 가 꺼져 있으면 Endpoint 는 null.</summary>
public sealed record SageSettingsSnapshot(SageEndpoint? Endpoint, string? LastModelKey, bool Offline = false);

/// <summary><see cref="SageLocator.ReadSettings"/> 의 결과 — 쓸 수 있는 설정과, 설정 파일이 하나라도 있었는지.</summary>
public readonly record struct SageSettingsRead(SageSettingsSnapshot? Settings, bool AnyFound)
{
    /// <summary>로컬 API 까지 갖춰진 설정을 찾았는지.</summary>
    public bool IsComplete => Settings?.Endpoint is not null;
}

/// <summary>Sage 호출이 실패한 갈래(SageText 의 문구와 관의 오류 코드에 대응).</summary>
public enum SageFailure
{
    None,
    NotInstalled,
    ApiDisabled,
    ExeMissing,
    PromptTooLong,
    PipeClosed,
    Unreachable,
    Unauthorized,
    ServerError,
    Timeout,
    Busy,
    NoModel,
    CloudRefused,
    ImageNotSupported,
    DisabledByPolicy,
    EmptyAnswer,
    FormatInvalid,
    Cancelled,
    Failed,
}

/// <summary>Sage 에 닿은 길.</summary>
public enum SageRoute
{
    None,
    Pipe,
    Api,
    Cli,
}

/// <summary>관의 stage 알림이 알려 주는 단계.</summary>
public enum SageStage
{
    Connecting,
    Queued,
    LoadingModel,
    Generating,
    Done,
}
