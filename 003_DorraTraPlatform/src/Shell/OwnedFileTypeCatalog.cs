using System;
using System.Collections.Generic;
using System.Linq;

namespace DorraTra.Platform.Shell;

/// <summary>
/// 확장자 ↔ 앱 대응표 — 파일 형식의 주인은 그 형식의 앱이다.
/// 주인이 없는 우리 계열 형식은 사유와 함께 <see cref="NotAssociated"/> 에 둔다.
/// </summary>
public static class OwnedFileTypeCatalog
{
    /// <summary>
    /// 앱 식별자 → 그 앱의 파일 형식(소문자 · 점 포함).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> ByApp =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Flow"]            = new[] { ".flow" },
            ["FlowAtelier"]     = new[] { ".flow" },
            ["FlowCanvas"]      = new[] { ".fcanvas" },
            ["FlowFilm"]        = new[] { ".fcproj" },
            ["FlowPlayer"]      = new[] { ".ssf", ".sff", ".dav", ".264", ".h264", ".265",
                                          ".h265", ".hevc", ".fpsession" },
            ["FlowReverse"]     = new[] { ".frcase" },
            ["FlowCloudDrive"]  = new[] { ".fcd" },
            ["FlowVPN"]         = new[] { ".fvpn", ".fvpnrules" },
        };

    /// <summary>
    /// 우리 계열의 형식인데 주인이 없는 것 — 확장자 → 연결하지 않는 사유.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotAssociated =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".flowdigits"] = "숫자팩 — 문서 안 구성요소 창에서만 가져오는 부품(독립 문서가 아님)",
            [".flowsnip"]   = "Atelier 스니펫 — 앱 데이터 폴더 안 내부 보관 파일",
            [".flix"]       = "파일 찾기 색인 데이터(내부)",
            [".flowbuild"]  = "빌드 표식(내부)",
            [".shot"]       = "실행 보고 대기열 그림(내부)",
            [".frspec"]     = "실제 이름은 .frspec.json — 끝 확장자가 .json(흔한 형식)",
            [".flowlink"]   = "실제 이름은 .flowlink.zip — 끝 확장자가 .zip(흔한 형식)",
            [".fgmcap"]     = "FlowGameMate 패킷 녹화(★2026-10-27) — 앱 안 [패킷 분석]·녹화 안내에서만 여는 분석 자료"
                              + "(더블클릭으로 여는 문서가 아님)",
            [".agf"]        = "게임 그림 형식(우리가 만든 형식 아님) — FlowCanvas 는 연결 프로그램 목록에도 올리지 않는다",
        };

    /// <summary>이 확장자를 자기 형식으로 가진 앱 식별자들(대소문자 무시).</summary>
    public static IEnumerable<string> OwnersOf(string extension) =>
        ByApp
            .Where(kv => kv.Value.Contains(extension, StringComparer.OrdinalIgnoreCase))
            .Select(kv => kv.Key);
}
