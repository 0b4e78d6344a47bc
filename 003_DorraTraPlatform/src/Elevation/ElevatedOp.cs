using System.IO;
using DorraTra.Core.Process;
using DorraTra.Platform.Resources;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// 승격(관리자) 권한 작업 1건 — 이름으로 등록하고, 검증된 인자로 명령줄을 만든다.
/// 허용 목록 밖 작업 이름·규칙에 안 맞는 인자는 실행 전에 거절한다 (이 프로그램은 관리자로 다시
/// 시작할 수 있어 — 마음대로 실행되면 안 됨).
/// </summary>
public abstract class ElevatedOp
{
    /// <summary>작업 식별자 — 영소문자·숫자·'-'/'.' 만(곧 허용 목록 키).</summary>
    public abstract string Name { get; }

    /// <summary>인자 검증 — 문제 있으면 사람이 읽을 문장, 없으면 null (실행·명령 조립 전에 호출).</summary>
    public abstract string? Validate(ElevatedOpRequest request);

    /// <summary>확인 창·로그에 보일 한 줄(이미 검증된 요청 기준).</summary>
    public abstract string Describe(ElevatedOpRequest request);

    /// <summary>실제로 실행할 (file, args) — <see cref="Validate"/>를 통과한 요청에만 호출된다.</summary>
    public abstract (string File, string Arguments) BuildCommand(ElevatedOpRequest request);

    /// <summary>실행 제한 시간 — 기본은 금방 끝나는 것 기준(2분).</summary>
    public virtual TimeSpan Timeout => TimeSpan.FromMinutes(2);

    /// <summary>destructive — 무인 모드에서는 브로커(Station)로만 실행된다.</summary>
    public virtual bool IsDestructive(ElevatedOpRequest request) => false;

    /// <summary>true = 승격 실행 직전에 명령 파일을 읽기 전용으로 열어 고정하고 확인한다.</summary>
    public virtual bool PinsCommandFile => false;

    /// <summary>고정된 명령 파일이 우리 것인지 본다 — 디스크 파일이 아니라 고정된 그 핸들을 본다. false = 실행 안 함.</summary>
    public virtual bool VerifyCommandFile(Stream pinned) => true;

    /// <summary>
    /// 이미 관리자일 때의 실행 — <see cref="BuildCommand"/>의 결과를 바로 돌리고 종료 코드로 결과를 만든다.
    /// </summary>
    public virtual async Task<ElevatedOpResult> ExecuteElevatedAsync(ElevatedOpRequest request, CancellationToken ct)
    {
        // Runs only after Validate has passed, so BuildCommand may rely on already-checked
        // arguments. Exceptions from the runner are not caught here; callers map IO, access and
        // Win32 failures to Failed.
        var (file, args) = BuildCommand(request);
        // 상대 경로면 시스템 폴더에 붙인다(경로 검색에 의존하지 않음).
        var r = await ProcessRunner.RunAsync(
            ResolveSystemFile(file), args, Timeout, ct: ct).ConfigureAwait(false);
        // Order matters: a start failure or a timeout has no meaningful exit code, so both are
        // checked before ExitCode is read.
        if (r.StartFailed)
            return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                ElevationText.F(ElevationText.Elev_StartFailedFormat, r.StartError), null);
        if (r.TimedOut)
            return new ElevatedOpResult(ElevatedOpOutcome.TimedOut, ElevatedOpRoute.InProcess,
                ElevationText.Elev_TimedOut, null);
        return r.ExitCode == 0
            ? new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.InProcess,
                ElevationText.Elev_Done, 0)
            : new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                FailText(r.ExitCode, r.StdErr), r.ExitCode);
    }

    /// <summary>종료 코드 + 표준 오류 첫 줄(300자까지).</summary>
    protected static string FailText(int exitCode, string stderr)
    {
        // A null stderr becomes empty, leading and trailing blank lines are trimmed away, and a
        // CRLF line keeps no trailing '\r'. For "\r\nAccess denied\r\nmore" the result is "Access
        // denied".
        var firstLine = (stderr ?? "").Trim().Split('\n').FirstOrDefault()?.Trim() ?? "";
        // The first line is cut to 300 characters, so a 1,000-character line shows only its first
        // 300.
        return ElevationText.F(ElevationText.Elev_FailedFormat,
            exitCode, firstLine.Length > 300 ? firstLine[..300] : firstLine);
    }

    /// <summary>계약상 시스템 경로 한 개 → 절대 경로(상대면 시스템 폴더에 붙임).</summary>
    internal static string ResolveSystemFile(string file)
        => Path.IsPathRooted(file) ? file : Path.Combine(Environment.SystemDirectory, file);
}
