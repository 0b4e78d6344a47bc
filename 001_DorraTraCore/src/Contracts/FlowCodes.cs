namespace DorraTra.Core.Contracts;

/// <summary>공유 흐름 종료코드.</summary>
public static class FlowCodes
{
    public const int Ok = 0;
    /// <summary>
    /// Use Password (3) instead when the failure is about a password.
    /// </summary>
    public const int Failed = 1;          // 일반 실패 (비밀번호 문맥 아님)
    public const int Usage = 2;
    public const int Password = 3;        // 비밀번호 문맥: 입력/형식/불일치
    /// <summary>
    /// Failures that are not password related belong here. Input, format and mismatch of a password
    /// use 3.
    /// </summary>
    public const int Engine = 4;          // 엔진 자체 실패 (비밀번호 아님)
    public const int Timeout = 5;
    public const int LoginRequired = 6;
    public const int NotRunning = 7;
    /// <summary>
    /// Values 8 through 10 are not defined here.
    /// </summary>
    public const int Partial = 11;
    public const int Canceled = 12;
    public const int Busy = 13;
    public const int Unsupported = 14;
    public const int Refused = 15;
    public const int NotFound = 16;
    public const int Forbidden = 17;
    public const int Offline = 18;
}
