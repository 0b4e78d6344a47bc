using System.Text.Json;

namespace DorraTra.Core.IO;

/// <summary><see cref="FolderItemStore{T}"/> 의 설정 — 항목의 열쇠, 파일 이름, 서식, 깨진 파일 처리.</summary>
public sealed class FolderItemStoreOptions<T> where T : class
{
    /// <summary>항목의 식별 열쇠(필수). 없으면 <c>null</c> 이나 빈 값.</summary>
    public required Func<T, string?> KeyOf { get; init; }

    /// <summary>열쇠를 항목에 적는다 — 없으면 열쇠 채우기와 중복 가르기를 하지 않는다.</summary>
    public Action<T, string>? SetKey { get; init; }

    /// <summary>열쇠 비교(기본: 대소문자 무시).</summary>
    public IEqualityComparer<string> KeyComparer { get; init; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>중복 열쇠의 새 열쇠를 짓는다(항목, 겹친 열쇠, 이미 쓰였나) — 없으면 <c>key (n)</c>.</summary>
    public Func<T, string, Func<string, bool>, string>? MakeUniqueKey { get; init; }

    /// <summary>파일 이름 줄기 — 없으면 열쇠로 짓는다.</summary>
    public Func<T, string?>? FileStemOf { get; init; }

    /// <summary>이름을 지을 수 없을 때의 줄기.</summary>
    public string FallbackStem { get; init; } = "item";

    /// <summary>항목 파일의 확장자(점 포함).</summary>
    public string Extension { get; init; } = ".json";

    /// <summary>폴더를 훑을 때의 무늬 — 주지 않으면 <c>*</c> + <see cref="Extension"/>.</summary>
    public string SearchPattern
    {
        get => _searchPattern ?? "*" + Extension;
        init => _searchPattern = value;
    }
    private readonly string? _searchPattern;

    /// <summary>로그 영역 이름.</summary>
    public string LogArea { get; init; } = "FolderItemStore";

    /// <summary>이보다 큰 파일은 건너뛴다. 0 이하이면 재지 않는다.</summary>
    public long MaxFileBytes { get; init; }

    /// <summary>깨진 파일을 곁다리(<c>.corrupted-&lt;시각&gt;.bak</c>)로 옮기는가 — 아니면 건너뛰기만 한다.</summary>
    public bool QuarantineCorrupt { get; init; }

    /// <summary>JSON 서식 — 없으면 <c>JsonOptions.PrettyCaseInsensitive</c>.</summary>
    public JsonSerializerOptions? JsonOptions { get; init; }

    /// <summary>직접 쓰기 — 주면 JSON 대신 쓴다.</summary>
    public Func<T, string>? Serialize { get; init; }

    /// <summary>직접 읽기 — 주면 JSON 대신 쓴다. <c>null</c> 은 깨진 내용으로 본다.</summary>
    public Func<string, T?>? Deserialize { get; init; }

    /// <summary>읽은 항목을 손본다(항목, 파일 경로) — <c>false</c> 면 그 파일을 건너뛴다.</summary>
    public Func<T, string, bool>? Normalize { get; init; }
}

/// <summary>
/// 폴더 훑기의 결과. <see cref="FolderUnreadable"/> 이면 폴더 자체를 못 읽은 것이고, 빈 <see cref="Items"/> 는
/// "항목 없음"이 아니다 — 이 상태로 저장해 폴더를 덮지 말 것.
/// </summary>
public sealed record FolderItemLoadResult<T>(
    IReadOnlyList<T> Items,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> Quarantined,
    bool FolderUnreadable);
