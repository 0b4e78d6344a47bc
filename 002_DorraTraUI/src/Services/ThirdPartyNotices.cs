using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using R = DorraTra.UI.Resources.Strings;

namespace DorraTra.UI.Services;

/// <summary>
/// 오픈소스 고지 <c>THIRD-PARTY-NOTICES.txt</c>를 임베디드 리소스에서 지연 복원하고, "고지 파일 위치 보기"에
/// 쓰이는 런타임 파일 시스템 복사본을 제공한다. (어셈블리 + 자원 이름)별로 공유되는 단일 인스턴스다.
/// </summary>
/// <remarks>
/// 앱별로 다른 것은 오직 '어느 자원 이름을 엮을 것인가'(식별자)
/// 뿐이며, 해석·캡처·생성 코드는 그대로 두고 자원 이름만 호출자에서 받는다.
///
/// 서비스별로 (조립 어셈블리 + 자원 이름)당 정확히 한 번 복원 — 문자열 캐시는 내보내기·보기·배너 세 호출자가
/// 공유한다. 누락된 고지 파일은 유닛 테스트에서 던지는 IO 예외가 아니라 명시적인 자리표시 문구다.
/// </remarks>
public sealed class ThirdPartyNotices
{
    /// <summary>디스크의 고지 사이드카 파일 이름.</summary>
    public const string FileName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>
    /// Keyed by assembly and resource name so each pair has one shared instance and one lazy read.
    /// </summary>
    private static readonly ConcurrentDictionary<(Assembly assembly, string resource), ThirdPartyNotices> Cache = new();

    /// <summary>식별자만으로 얻는 기본 논리 자원 이름 — 어셈블리 이름(없으면 <c>Flow</c>)에 접미를 붙인다.</summary>
    public static string DefaultLogicalName(Assembly assembly)
        => (assembly.GetName().Name ?? "Flow") + ".ThirdPartyNotices.txt";

    /// <summary>조립 어셈블리별 인스턴스. 각 앱은 자기 <c>Assembly.GetExecutingAssembly()</c>를 넘긴다.</summary>
    public static ThirdPartyNotices For(Assembly assembly, string? logicalName = null)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // 논리 이름을 따로 주지 않으면 어셈블리 이름 기반 기본값을 쓴다.
        var resource = string.IsNullOrEmpty(logicalName) ? DefaultLogicalName(assembly) : logicalName;
        // GetOrAdd may run the factory more than once under a race, but construction does no I/O,
        // so the extra copy costs nothing.
        return Cache.GetOrAdd((assembly, resource), static k => new ThirdPartyNotices(k.assembly, k.resource));
    }

    private readonly Assembly _assembly;
    /// <summary>
    /// ExecutionAndPublication makes Load run at most once, even when several callers read first at
    /// the same time.
    /// </summary>
    private readonly Lazy<string> _text;
    /// <summary>
    /// Set only inside Load, which is why IsMissing forces the lazy value before reading it.
    /// </summary>
    private bool _missing;

    private ThirdPartyNotices(Assembly assembly, string logicalName)
    {
        _assembly = assembly;
        LogicalName = logicalName;
        AppName = assembly.GetName().Name ?? "Flow";
        _text = new Lazy<string>(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>임베디드 리소스의 논리 이름.</summary>
    public string LogicalName { get; }
    /// <summary>쓰기 대상 하위 폴더 이름 — 어셈블리 이름(없으면 <c>Flow</c>).</summary>
    public string AppName { get; }
    /// <summary>조립에 자원이 없으면 true — 쓰기/보기는 침묵 대신 명시적인 설명 텍스트로 이루어진다.</summary>
    public bool IsMissing { get { _ = _text.Value; return _missing; } }
    /// <summary>고지 전문 — 자원 파일을, 없으면 선언된 설명형 자리표시자(누락을 명시적으로 드러냄).</summary>
    public string Text => _text.Value;

    private string Load()
    {
        var read = EmbeddedText.Read(_assembly, LogicalName);
        if (read is not null) return read;
        _missing = true;
        // 자원이 없으면 경고를 남기고 설명형 자리표시자를 돌려준다. 호출자는 IsMissing으로 정상 텍스트와 구분한다.
        DiagLog.Warn("Notices", $"오픈소스 고지 자원이 빌드에 없음: {LogicalName}");
        // The placeholder still counts as text, so writing and saving work and produce a file
        // saying the notices are missing.
        return R.Notices_Missing;
    }

    /// <summary>텍스트를 <c>FlowFolders.LocalRoot\&lt;앱&gt;\THIRD-PARTY-NOTICES.txt</c>에 쓴다. 쓰기 IO 예외는
    /// 그대로 전파된다.</summary>
    public string WriteToLocalFile()
    {
        var dir = Path.Combine(FlowFolders.LocalRoot, AppName);
        // Creates the folder per app on demand; an existing folder is not an error.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, FileName);
        SaveTo(path);
        return path;
    }

    /// <summary>"다른 이름으로 저장…"용 — 같은 텍스트를 아무 경로에 저장한다.</summary>
    public void SaveTo(string path) => AtomicFile.WriteAllText(path, Text);
}
