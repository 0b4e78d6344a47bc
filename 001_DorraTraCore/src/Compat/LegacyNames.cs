using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Json;

namespace DorraTra.Core.Compat;

/// <summary>공용 호환 목록의 한 줄 — 종류(<c>folder</c>, <c>command</c> …)별로 옛 이름이 새 이름을 가리킨다.</summary>
public sealed record LegacyName(string Kind, string Old, string New);

/// <summary>
/// 공용 호환 목록 — 이름이 바뀐 폴더·명령의 옛 이름과 새 이름. 목록은 이 라이브러리에 박힌
/// <c>legacy-names.json</c> 에서 처음 쓸 때 한 번 읽는다.
/// </summary>
public static class LegacyNames
{
    /// <summary>박힌 목록의 논리 이름.</summary>
    public const string ResourceName = "DorraTra.Core.Compat.legacy-names.json";

    private static readonly Lazy<IReadOnlyList<LegacyName>> _all = new(Load);

    /// <summary>목록 전체(파일 순서). 목록이 없으면 <see cref="InvalidOperationException"/>, 깨졌으면 <see cref="JsonException"/>.</summary>
    public static IReadOnlyList<LegacyName> All => _all.Value;

    /// <summary>종류 <paramref name="kind"/> 에서 <paramref name="newName"/> 을 가리키는 옛 이름들(목록 순서, 대소문자 무시).</summary>
    public static IReadOnlyList<string> OldNamesOf(string kind, string newName) =>
        All.Where(r => string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.New, newName, StringComparison.OrdinalIgnoreCase))
           .Select(r => r.Old)
           .ToList();

    private static IReadOnlyList<LegacyName> Load()
    {
        var json = EmbeddedText.Read(typeof(LegacyNames).Assembly, ResourceName)
            ?? throw new InvalidOperationException("호환 목록 리소스가 없습니다: " + ResourceName);
        var rows = JsonSerializer.Deserialize<List<LegacyName>>(json, JsonOptions.PrettyCaseInsensitive)
            ?? throw new InvalidOperationException("호환 목록이 비었습니다: " + ResourceName);
        return rows;
    }
}
