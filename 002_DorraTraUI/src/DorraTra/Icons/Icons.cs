/*
 * Holds a fixed set of 61 icon glyphs. Each glyph is a record of an id, Korean and English labels,
 * and SVG path strings. The code turns those strings into WPF Geometry objects when they are
 * needed. MirerioIconData parses its Stroke and Fill strings on the first property read, freezes
 * the result and caches it in private fields that take no part in equality or copying.
 * MirerioIcons declares one static readonly instance per glyph and lists them in All, which is
 * initialized from those fields and so depends on running after them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DorraTra.Icons;

/// <summary>
/// 글리프 등록부의 한 줄.
/// - <see cref="Stroke"/> = 기능선 SVG 경로(24×24 기준), 빈 문자열이면 기능선 없음.
/// - <see cref="Fill"/> = 채움 SVG 경로, null이면 채움 없음.
/// 두 경로는 처음 쓰일 때 한 번만 파싱되어 고정(Freeze)된다.
/// </summary>
public sealed record MirerioIconData(string Id, string NameKo, string NameEn, string Stroke, string? Fill)
{
    /// <summary>
    /// These are the parse caches. They start null and are filled by the first read of
    /// StrokeGeometry or FillGeometry. A null cache means the string has not been parsed yet, and
    /// for FillGeometry it also means there is no fill, so a glyph without Fill re-checks Fill on
    /// every read.
    /// </summary>
    private Geometry? _strokeGeometry, _fillGeometry;
    /// <summary>
    /// Replaces the synthesized record copy constructor so that a with-expression copies only the
    /// five data properties and leaves both caches null. If the caches were copied, a copy made
    /// with a new Stroke or Fill would keep returning the geometry parsed from the old string.
    /// </summary>
    private MirerioIconData(MirerioIconData original)
    {
        Id = original.Id; NameKo = original.NameKo; NameEn = original.NameEn; Stroke = original.Stroke; Fill = original.Fill;
    }
    /// <summary>
    /// Compares only the five data properties and not the caches. An instance whose geometry has
    /// been parsed therefore still equals an unparsed one with the same strings, whereas
    /// synthesized record equality would compare the cache fields too. EqualityContract is not
    /// checked, and the record is sealed, so no derived type reaches this comparison.
    /// </summary>
    public bool Equals(MirerioIconData? other) =>
        other is not null && Id == other.Id && NameKo == other.NameKo && NameEn == other.NameEn && Stroke == other.Stroke && Fill == other.Fill;
    /// <summary>
    /// Hashes the same five values that Equals compares, so equal instances produce equal hashes. A
    /// property added to Equals must be added here as well.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, NameKo, NameEn, Stroke, Fill);
    /// <summary>
    /// An empty Stroke yields Geometry.Empty without parsing, as for More, which is drawn only from
    /// Fill; that value is cached like a parsed one. Any other string is parsed as WPF path markup,
    /// frozen and cached, so a malformed string throws on first read rather than at construction.
    /// Reads are not locked: two threads reading first at once may each parse, and the later
    /// assignment wins.
    /// </summary>
    public Geometry StrokeGeometry => _strokeGeometry ??= Stroke.Length == 0 ? Geometry.Empty : Freeze(Geometry.Parse(Stroke));
    /// <summary>
    /// Unlike the stroke, a missing fill gives null rather than Geometry.Empty, so callers must
    /// test for null before drawing. Storing null keeps the cache null, so the ??= runs again on
    /// each read, costing only the null test on Fill. An empty Fill string is not special-cased and
    /// goes to Geometry.Parse.
    /// </summary>
    public Geometry? FillGeometry => _fillGeometry ??= Fill is null ? null : Freeze(Geometry.Parse(Fill));
    /// <summary>
    /// Freezing makes the geometry read-only and lets the one cached instance be used from threads
    /// other than the one that parsed it. It returns its argument so it can wrap the Parse call
    /// inline.
    /// </summary>
    private static Geometry Freeze(Geometry g) { g.Freeze(); return g; }
}

/// <summary>
/// DorraTra 글리프 등록부(61개). <see cref="All"/>은 등록 순서대로 모든 글리프를 담는다.
/// </summary>
public static class MirerioIcons
{
    // ---------- 재생기 조작 ----------
    public static readonly MirerioIconData Play = new(
        Id: "play",
        NameKo: "재생",
        NameEn: "Play",
        Stroke: "M8 5.5v13l10.5-6.5z",
        Fill: null);
    /// <summary>
    /// Two separate open subpaths form the bars at x = 8.5 and x = 15.5, each 13 units tall (y 5.5
    /// to 18.5). They enclose no area, so bar thickness comes from the pen that strokes them.
    /// </summary>
    public static readonly MirerioIconData Pause = new(
        Id: "pause",
        NameKo: "멈춤",
        NameEn: "Pause",
        Stroke: "M8.5 5.5v13 M15.5 5.5v13",
        Fill: null);
    /// <summary>
    /// A square from 6 to 18 on both axes with radius-2 arc corners. Each straight edge stops 2
    /// units short of a corner; for example, the top edge runs from x = 8 to x = 16, and an arc
    /// bridges the remaining gap.
    /// </summary>
    public static readonly MirerioIconData Stop = new(
        Id: "stop",
        NameKo: "정지",
        NameEn: "Stop",
        Stroke: "M8 6H16A2 2 0 0 1 18 8V16A2 2 0 0 1 16 18H8A2 2 0 0 1 6 16V8A2 2 0 0 1 8 6Z",
        Fill: null);
    /// <summary>
    /// Play's triangle is (8,5.5), (8,18.5), (18.5,12); here it is shifted to (6.5,5.5),
    /// (6.5,18.5), (15.5,12) to make room for the bar at x = 18.5.
    /// </summary>
    public static readonly MirerioIconData Step = new(
        Id: "step",
        NameKo: "한 장 앞으로",
        NameEn: "Next frame",
        Stroke: "M6.5 5.5v13l9-6.5z M18.5 5.5v13",
        Fill: null);

    // ---------- 재생기 도구판 ----------
    public static readonly MirerioIconData Refresh = new(
        Id: "refresh",
        NameKo: "새로 고침",
        NameEn: "Refresh",
        Stroke: "M19.5 11a7.5 7.5 0 0 0-13.6-3.9L4.5 9 M4.5 4.5V9H9 M4.5 13a7.5 7.5 0 0 0 13.6 3.9l1.4-1.9 M19.5 19.5V15H15",
        Fill: null);
    /// <summary>
    /// Mirror of Upload over the same baseline at y = 19.5: the shaft runs down from y = 4 to 15
    /// and the head meets at (12,15.5).
    /// </summary>
    public static readonly MirerioIconData Download = new(
        Id: "download",
        NameKo: "받기",
        NameEn: "Download",
        Stroke: "M12 4v11 M7 10.5l5 5 5-5 M4.5 19.5h15",
        Fill: null);
    /// <summary>
    /// The shaft runs up from y = 15.5 to 4.5 and the head meets at (12,4), above the shared
    /// baseline at y = 19.5.
    /// </summary>
    public static readonly MirerioIconData Upload = new(
        Id: "upload",
        NameKo: "올리기",
        NameEn: "Upload",
        Stroke: "M12 15.5V4.5 M7 9l5-5 5 5 M4.5 19.5h15",
        Fill: null);
    /// <summary>
    /// Both arms are 14 units long and centred on (12,12): x = 12 from y = 5 to 19, and y = 12 from
    /// x = 5 to 19.
    /// </summary>
    public static readonly MirerioIconData Plus = new(
        Id: "plus",
        NameKo: "더하기",
        NameEn: "Add",
        Stroke: "M12 5v14 M5 12h14",
        Fill: null);
    public static readonly MirerioIconData Close = new(
        Id: "close",
        NameKo: "닫기",
        NameEn: "Close",
        Stroke: "M6.5 6.5l11 11 M17.5 6.5l-11 11",
        Fill: null);
    /// <summary>
    /// The English label is "Done", while the glyph whose English label is "Check" is Inspect, so
    /// Id and NameEn cannot be used interchangeably as keys.
    /// </summary>
    public static readonly MirerioIconData Check = new(
        Id: "check",
        NameKo: "확인",
        NameEn: "Done",
        Stroke: "M4.5 12.5l5 5 10-10.5",
        Fill: null);
    public static readonly MirerioIconData Edit = new(
        Id: "edit",
        NameKo: "고치기",
        NameEn: "Edit",
        Stroke: "M14.5 5l4.5 4.5L9 19.5H4.5V15z M12 7.5l4.5 4.5",
        Fill: null);
    public static readonly MirerioIconData Trash = new(
        Id: "trash",
        NameKo: "지우기",
        NameEn: "Delete",
        Stroke: "M4.5 6.5h15 M9.5 6.5v-2h5v2 M6.5 6.5l1 13h9l1-13 M10.5 10.5v5.5 M13.5 10.5v5.5",
        Fill: null);
    public static readonly MirerioIconData Copy = new(
        Id: "copy",
        NameKo: "복사",
        NameEn: "Copy",
        Stroke: "M10.5 8.5H18A2 2 0 0 1 20 10.5V18A2 2 0 0 1 18 20H10.5A2 2 0 0 1 8.5 18V10.5A2 2 0 0 1 10.5 8.5Z M15.5 8.5V6A1.5 1.5 0 0 0 14 4.5H6A1.5 1.5 0 0 0 4.5 6v8A1.5 1.5 0 0 0 6 15.5h2.5",
        Fill: null);
    /// <summary>
    /// The lens is a circle of radius 6 centred on (10.5,10.5), built from two half-circle arcs
    /// because a single arc that ends at its own start point draws nothing. The handle runs from
    /// (15,15) to (19.5,19.5).
    /// </summary>
    public static readonly MirerioIconData Search = new(
        Id: "search",
        NameKo: "찾기",
        NameEn: "Search",
        Stroke: "M4.5 10.5A6 6 0 1 0 16.5 10.5A6 6 0 1 0 4.5 10.5Z M15 15l4.5 4.5",
        Fill: null);
    public static readonly MirerioIconData Filter = new(
        Id: "filter",
        NameKo: "거르기",
        NameEn: "Filter",
        Stroke: "M4.5 5.5h15l-5.5 7v5.5l-4 2v-7.5z",
        Fill: null);
    /// <summary>
    /// Stroke is empty, so StrokeGeometry is Geometry.Empty and the three dots exist only in Fill.
    /// They are circles of radius 1.25 centred at x = 6, 12 and 18 on y = 12 (for example, 4.75 to
    /// 7.25 gives centre 6).
    /// </summary>
    public static readonly MirerioIconData More = new(
        Id: "more",
        NameKo: "더 보기",
        NameEn: "More",
        Stroke: "",
        Fill: "M4.75 12A1.25 1.25 0 1 0 7.25 12A1.25 1.25 0 1 0 4.75 12Z M10.75 12A1.25 1.25 0 1 0 13.25 12A1.25 1.25 0 1 0 10.75 12Z M16.75 12A1.25 1.25 0 1 0 19.25 12A1.25 1.25 0 1 0 16.75 12Z");
    public static readonly MirerioIconData ChevronDown = new(
        Id: "chevron-down",
        NameKo: "펼치기",
        NameEn: "Expand",
        Stroke: "M6.5 9.5l5.5 5.5 5.5-5.5",
        Fill: null);
    public static readonly MirerioIconData ChevronRight = new(
        Id: "chevron-right",
        NameKo: "다음",
        NameEn: "Next",
        Stroke: "M9.5 6.5l5.5 5.5-5.5 5.5",
        Fill: null);
    public static readonly MirerioIconData External = new(
        Id: "external",
        NameKo: "밖에서 열기",
        NameEn: "Open outside",
        Stroke: "M14 4.5h5.5V10 M19.5 4.5L12 12 M17.5 14v4A1.5 1.5 0 0 1 16 19.5H6A1.5 1.5 0 0 1 4.5 18V8A1.5 1.5 0 0 1 6 6.5h4",
        Fill: null);
    public static readonly MirerioIconData Folder = new(
        Id: "folder",
        NameKo: "폴더",
        NameEn: "Folder",
        Stroke: "M3.5 7A1.5 1.5 0 0 1 5 5.5h4l2 2.5h8A1.5 1.5 0 0 1 20.5 9.5V17A1.5 1.5 0 0 1 19 18.5H5A1.5 1.5 0 0 1 3.5 17z",
        Fill: null);
    public static readonly MirerioIconData File = new(
        Id: "file",
        NameKo: "파일",
        NameEn: "File",
        Stroke: "M13.5 3.5H7A1.5 1.5 0 0 0 5.5 5v14A1.5 1.5 0 0 0 7 20.5h10a1.5 1.5 0 0 0 1.5-1.5V8.5z M13.5 3.5v5h5",
        Fill: null);
    public static readonly MirerioIconData Save = new(
        Id: "save",
        NameKo: "저장",
        NameEn: "Save",
        Stroke: "M6.5 4.5H17.5A2 2 0 0 1 19.5 6.5V17.5A2 2 0 0 1 17.5 19.5H6.5A2 2 0 0 1 4.5 17.5V6.5A2 2 0 0 1 6.5 4.5Z M8.5 4.5v4.5h6V4.5 M8 19.5v-5.5h8v5.5",
        Fill: null);
    public static readonly MirerioIconData Settings = new(
        Id: "settings",
        NameKo: "설정",
        NameEn: "Settings",
        Stroke: "M4.5 7.5h8 M17.5 7.5h2 M12.75 7.5A2.25 2.25 0 1 0 17.25 7.5A2.25 2.25 0 1 0 12.75 7.5Z M4.5 16.5h2 M11.5 16.5h8 M6.75 16.5A2.25 2.25 0 1 0 11.25 16.5A2.25 2.25 0 1 0 6.75 16.5Z",
        Fill: null);
    public static readonly MirerioIconData History = new(
        Id: "history",
        NameKo: "기록",
        NameEn: "History",
        Stroke: "M4.5 12a7.5 7.5 0 1 0 2.2-5.3L4.5 9 M4.5 4.5V9H9 M12 8v4.5l3 2",
        Fill: null);
    public static readonly MirerioIconData Package = new(
        Id: "package",
        NameKo: "묶음·빌드",
        NameEn: "Package",
        Stroke: "M4.5 4.5H19.5A1 1 0 0 1 20.5 5.5V8A1 1 0 0 1 19.5 9H4.5A1 1 0 0 1 3.5 8V5.5A1 1 0 0 1 4.5 4.5Z M5 9v9A1.5 1.5 0 0 0 6.5 19.5h11A1.5 1.5 0 0 0 19 18V9 M10 13h4",
        Fill: null);

    // ---------- 상태·정보 ----------
    public static readonly MirerioIconData Info = new(
        Id: "info",
        NameKo: "정보",
        NameEn: "Info",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M12 11v5.5",
        Fill: "M11 7.75A1 1 0 1 0 13 7.75A1 1 0 1 0 11 7.75Z");
    /// <summary>
    /// The triangle has its apex at (12,4) and its base on y = 19. The exclamation mark is split
    /// between a stroked bar from y = 10 to 14 and a filled dot of radius 1 centred on (12,16.75),
    /// so drawing only StrokeGeometry loses the dot.
    /// </summary>
    public static readonly MirerioIconData Warning = new(
        Id: "warning",
        NameKo: "주의",
        NameEn: "Warning",
        Stroke: "M12 4l8.5 15H3.5z M12 10v4",
        Fill: "M11 16.75A1 1 0 1 0 13 16.75A1 1 0 1 0 11 16.75Z");
    /// <summary>
    /// The outer circle (radius 8.5 around (12,12), two half arcs) repeats the literal path used by
    /// Info, CheckCircle, Help, Clock, Language and Theme, so resizing it means editing each
    /// string. The cross runs corner to corner from (9,9) to (15,15).
    /// </summary>
    public static readonly MirerioIconData Error = new(
        Id: "error",
        NameKo: "오류",
        NameEn: "Error",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M9 9l6 6 M15 9l-6 6",
        Fill: null);
    public static readonly MirerioIconData CheckCircle = new(
        Id: "check-circle",
        NameKo: "성공",
        NameEn: "Success",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M8.25 12.25l2.5 2.5 5-5",
        Fill: null);
    /// <summary>
    /// The question-mark hook is stroked, while its dot is a filled circle of radius 1 at (12,17)
    /// inside the same circle as Error.
    /// </summary>
    public static readonly MirerioIconData Help = new(
        Id: "help",
        NameKo: "도움말",
        NameEn: "Help",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M9.6 9.6a2.5 2.5 0 0 1 4.8.9c0 1.6-2.4 2-2.4 3.5",
        Fill: "M11 17A1 1 0 1 0 13 17A1 1 0 1 0 11 17Z");
    public static readonly MirerioIconData Clock = new(
        Id: "clock",
        NameKo: "남은 시간",
        NameEn: "Time left",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M12 7.5V12l3 2",
        Fill: null);
    public static readonly MirerioIconData Bell = new(
        Id: "bell",
        NameKo: "알림",
        NameEn: "Notifications",
        Stroke: "M6.5 16.5V11a5.5 5.5 0 0 1 11 0v5.5l1.5 2h-14z M10 21h4",
        Fill: null);

    // ---------- 그림·생산 (DorraTra 전용) ----------
    public static readonly MirerioIconData Render = new(
        Id: "render",
        NameKo: "렌더",
        NameEn: "Render",
        Stroke: "M12 3.5l7.5 4.25v8.5L12 20.5l-7.5-4.25v-8.5z M4.5 7.75L12 12l7.5-4.25 M12 12v8.5",
        Fill: null);
    /// <summary>
    /// The outline uses only h and v moves, mostly 2 units long, so it has no curves and forms a
    /// stepped shape from x = 5 to 19 and y = 4.5 to 20.5.
    /// </summary>
    public static readonly MirerioIconData Pixelate = new(
        Id: "pixelate",
        NameKo: "도트화",
        NameEn: "Pixelate",
        Stroke: "M9 4.5h6v2h2v2h2v7h-2v2h-2v2H9v-2H7v-2H5v-7h2v-2h2z",
        Fill: null);
    /// <summary>
    /// A rounded square from 4 to 20, split into four equal cells by the lines at y = 12 and x =
    /// 12.
    /// </summary>
    public static readonly MirerioIconData Sheet = new(
        Id: "sheet",
        NameKo: "스프라이트 시트",
        NameEn: "Sprite sheet",
        Stroke: "M6 4H18A2 2 0 0 1 20 6V18A2 2 0 0 1 18 20H6A2 2 0 0 1 4 18V6A2 2 0 0 1 6 4Z M4 12h16 M12 4v16",
        Fill: null);
    /// <summary>
    /// Eight spokes at 45° steps around a hub circle of radius 2.25 at (12,12). Each spoke runs
    /// from radius 5 to radius 8.5, so the diagonal ends are 12 ± 5·0.7071 ≈ 8.46/15.54 and 12 ±
    /// 8.5·0.7071 ≈ 5.99/18.01.
    /// </summary>
    public static readonly MirerioIconData Directions = new(
        Id: "directions",
        NameKo: "8방향",
        NameEn: "8 directions",
        Stroke: "M9.75 12A2.25 2.25 0 1 0 14.25 12A2.25 2.25 0 1 0 9.75 12Z M17.00 12.00L20.50 12.00 M15.54 15.54L18.01 18.01 M12.00 17.00L12.00 20.50 M8.46 15.54L5.99 18.01 M7.00 12.00L3.50 12.00 M8.46 8.46L5.99 5.99 M12.00 7.00L12.00 3.50 M15.54 8.46L18.01 5.99",
        Fill: null);
    public static readonly MirerioIconData Motion = new(
        Id: "motion",
        NameKo: "동작",
        NameEn: "Motion",
        Stroke: "M10.5 12A4.5 4.5 0 1 0 19.5 12A4.5 4.5 0 1 0 10.5 12Z M3.5 8.5h5 M2.5 12h6 M3.5 15.5h5",
        Fill: null);
    public static readonly MirerioIconData Unit = new(
        Id: "unit",
        NameKo: "유닛",
        NameEn: "Unit",
        Stroke: "M9.5 6A2.5 2.5 0 1 0 14.5 6A2.5 2.5 0 1 0 9.5 6Z M8.5 15v-2.5a3.5 3.5 0 0 1 7 0V15 M4.5 18L12 15l7.5 3L12 21z",
        Fill: null);
    public static readonly MirerioIconData Building = new(
        Id: "building",
        NameKo: "건물",
        NameEn: "Building",
        Stroke: "M3.5 11L12 4.5l8.5 6.5 M6 9.5v10h12v-10 M10 19.5v-5h4v5",
        Fill: null);
    public static readonly MirerioIconData Effect = new(
        Id: "effect",
        NameKo: "이펙트",
        NameEn: "Effect",
        Stroke: "M12 3.5l1.9 6.6 6.6 1.9-6.6 1.9-1.9 6.6-1.9-6.6L3.5 12l6.6-1.9z",
        Fill: null);
    public static readonly MirerioIconData Projectile = new(
        Id: "projectile",
        NameKo: "투사체",
        NameEn: "Projectile",
        Stroke: "M5 19L18.5 5.5 M12 5h7v7 M4.5 14.5L9.5 19.5",
        Fill: null);
    public static readonly MirerioIconData TeamColor = new(
        Id: "team-color",
        NameKo: "팀색",
        NameEn: "Team color",
        Stroke: "M6 21V4 M6 4.5h11.5L15 8.5l2.5 4H6",
        Fill: null);
    public static readonly MirerioIconData Color = new(
        Id: "color",
        NameKo: "기본색·색",
        NameEn: "Color",
        Stroke: "M12 3.5s6 6.4 6 10.5a6 6 0 0 1-12 0c0-4.1 6-10.5 6-10.5z",
        Fill: null);
    public static readonly MirerioIconData Eye = new(
        Id: "eye",
        NameKo: "보기",
        NameEn: "Show",
        Stroke: "M2.5 12s3.5-6.5 9.5-6.5 9.5 6.5 9.5 6.5-3.5 6.5-9.5 6.5S2.5 12 2.5 12z M9.25 12A2.75 2.75 0 1 0 14.75 12A2.75 2.75 0 1 0 9.25 12Z",
        Fill: null);
    public static readonly MirerioIconData Map = new(
        Id: "map",
        NameKo: "맵",
        NameEn: "Map",
        Stroke: "M3.5 6.5l5.5-2 6 2 5.5-2v13l-5.5 2-6-2-5.5 2z M9 4.5v13 M15 6.5v13",
        Fill: null);
    public static readonly MirerioIconData Tiles = new(
        Id: "tiles",
        NameKo: "타일·격자",
        NameEn: "Tiles",
        Stroke: "M12 3.5l8.5 8.5-8.5 8.5-8.5-8.5z M7.75 7.75l8.5 8.5 M16.25 7.75l-8.5 8.5",
        Fill: null);
    /// <summary>
    /// The controller body and d-pad cross are stroked. The two round buttons are Fill circles of
    /// radius 1 centred on (15.5,11) and (17.75,13).
    /// </summary>
    public static readonly MirerioIconData Game = new(
        Id: "game",
        NameKo: "게임",
        NameEn: "Game",
        Stroke: "M7.5 7.5h9a4.5 4.5 0 0 1 4.5 4.5v1.5a3.5 3.5 0 0 1-6.4 2L14 14.5h-4l-.6 1A3.5 3.5 0 0 1 3 13.5V12a4.5 4.5 0 0 1 4.5-4.5z M8 10v4 M6 12h4",
        Fill: "M14.5 11A1 1 0 1 0 16.5 11A1 1 0 1 0 14.5 11Z M16.75 13A1 1 0 1 0 18.75 13A1 1 0 1 0 16.75 13Z");
    public static readonly MirerioIconData Pc = new(
        Id: "pc",
        NameKo: "PC",
        NameEn: "PC",
        Stroke: "M5.5 4.5H18.5A2 2 0 0 1 20.5 6.5V14A2 2 0 0 1 18.5 16H5.5A2 2 0 0 1 3.5 14V6.5A2 2 0 0 1 5.5 4.5Z M9 20h6 M12 16v4",
        Fill: null);
    /// <summary>
    /// Two stacked rounded bars, each with a stroked line from x = 12 to 16.5. The status dots are
    /// Fill circles of radius 1 at (7.75,7.5) and (7.75,16.5).
    /// </summary>
    public static readonly MirerioIconData Server = new(
        Id: "server",
        NameKo: "서버",
        NameEn: "Server",
        Stroke: "M6 4H18A2 2 0 0 1 20 6V9A2 2 0 0 1 18 11H6A2 2 0 0 1 4 9V6A2 2 0 0 1 6 4Z M6 13H18A2 2 0 0 1 20 15V18A2 2 0 0 1 18 20H6A2 2 0 0 1 4 18V15A2 2 0 0 1 6 13Z M12 7.5h4.5 M12 16.5h4.5",
        Fill: "M6.75 7.5A1 1 0 1 0 8.75 7.5A1 1 0 1 0 6.75 7.5Z M6.75 16.5A1 1 0 1 0 8.75 16.5A1 1 0 1 0 6.75 16.5Z");
    public static readonly MirerioIconData Job = new(
        Id: "job",
        NameKo: "작업",
        NameEn: "Job",
        Stroke: "M7 5H17A2 2 0 0 1 19 7V18.5A2 2 0 0 1 17 20.5H7A2 2 0 0 1 5 18.5V7A2 2 0 0 1 7 5Z M10 3.5H14A1 1 0 0 1 15 4.5V5.5A1 1 0 0 1 14 6.5H10A1 1 0 0 1 9 5.5V4.5A1 1 0 0 1 10 3.5Z M8.5 11h7 M8.5 15h4.5",
        Fill: null);
    public static readonly MirerioIconData Queue = new(
        Id: "queue",
        NameKo: "대기열",
        NameEn: "Queue",
        Stroke: "M4 6h11 M4 12h11 M4 18h7 M18 13v7 M15.5 17.5l2.5 2.5 2.5-2.5",
        Fill: null);
    /// <summary>
    /// Reuses Search's lens and handle numbers exactly and adds a tick from (7.9,10.6) through
    /// (9.7,12.4) to (13.1,8.8) inside the lens.
    /// </summary>
    public static readonly MirerioIconData Inspect = new(
        Id: "inspect",
        NameKo: "검사",
        NameEn: "Check",
        Stroke: "M4.5 10.5A6 6 0 1 0 16.5 10.5A6 6 0 1 0 4.5 10.5Z M15 15l4.5 4.5 M7.9 10.6l1.8 1.8 3.4-3.6",
        Fill: null);
    public static readonly MirerioIconData Cpu = new(
        Id: "cpu",
        NameKo: "자원(CPU)",
        NameEn: "CPU",
        Stroke: "M8 6H16A2 2 0 0 1 18 8V16A2 2 0 0 1 16 18H8A2 2 0 0 1 6 16V8A2 2 0 0 1 8 6Z M9.5 2.5V6 M14.5 2.5V6 M9.5 18v3.5 M14.5 18v3.5 M2.5 9.5H6 M2.5 14.5H6 M18 9.5h3.5 M18 14.5h3.5",
        Fill: null);
    public static readonly MirerioIconData Test = new(
        Id: "test",
        NameKo: "시험",
        NameEn: "Test",
        Stroke: "M9.5 3.5h5 M10.5 3.5v6L5.2 18.4a1.4 1.4 0 0 0 1.2 2.1h11.2a1.4 1.4 0 0 0 1.2-2.1l-5.3-8.9v-6 M7.5 14.5h9",
        Fill: null);
    public static readonly MirerioIconData Mod = new(
        Id: "mod",
        NameKo: "모드",
        NameEn: "Mod",
        Stroke: "M4.5 8.5H8a2 2 0 1 1 4 0h3.5V12a2 2 0 1 1 0 4v3.5h-11z",
        Fill: null);
    public static readonly MirerioIconData Login = new(
        Id: "login",
        NameKo: "로그인",
        NameEn: "Sign in",
        Stroke: "M14 4.5h4A1.5 1.5 0 0 1 19.5 6v12a1.5 1.5 0 0 1-1.5 1.5h-4 M10 16.5l4.5-4.5L10 7.5 M14.5 12h-10",
        Fill: null);
    public static readonly MirerioIconData Logout = new(
        Id: "logout",
        NameKo: "로그아웃",
        NameEn: "Sign out",
        Stroke: "M10 19.5H6A1.5 1.5 0 0 1 4.5 18V6A1.5 1.5 0 0 1 6 4.5h4 M15.5 16.5L20 12l-4.5-4.5 M20 12H9.5",
        Fill: null);
    public static readonly MirerioIconData User = new(
        Id: "user",
        NameKo: "계정",
        NameEn: "Account",
        Stroke: "M8.25 8A3.75 3.75 0 1 0 15.75 8A3.75 3.75 0 1 0 8.25 8Z M4.5 20.5a7.5 7.5 0 0 1 15 0",
        Fill: null);
    public static readonly MirerioIconData Link = new(
        Id: "link",
        NameKo: "연결",
        NameEn: "Connection",
        Stroke: "M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1 1 M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1",
        Fill: null);
    public static readonly MirerioIconData Language = new(
        Id: "language",
        NameKo: "언어",
        NameEn: "Language",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z M3.5 12h17 M12 3.5c2.4 2.6 3.4 5.4 3.4 8.5s-1 5.9-3.4 8.5c-2.4-2.6-3.4-5.4-3.4-8.5s1-5.9 3.4-8.5z",
        Fill: null);
    /// <summary>
    /// Fill is the right half of the outline circle: an arc of radius 8.5 sweeping clockwise from
    /// (12,3.5) through (20.5,12) to (12,20.5), closed by the straight line back up x = 12.
    /// </summary>
    public static readonly MirerioIconData Theme = new(
        Id: "theme",
        NameKo: "밝게·어둡게",
        NameEn: "Theme",
        Stroke: "M3.5 12A8.5 8.5 0 1 0 20.5 12A8.5 8.5 0 1 0 3.5 12Z",
        Fill: "M12 3.5a8.5 8.5 0 0 1 0 17z");

    /// <summary>
    /// Static initializers run in textual order, so All must stay below every glyph field it names,
    /// or it would capture nulls. A new glyph appears here only when added to this list by hand,
    /// and the order of this list is what callers see.
    /// </summary>
    public static IReadOnlyList<MirerioIconData> All { get; } = new[]
    {
        Play, Pause, Stop, Step, Refresh, Download, Upload, Plus, Close, Check, Edit, Trash, Copy, Search, Filter, More, ChevronDown, ChevronRight, External, Folder, File, Save, Settings, History, Package,
        Info, Warning, Error, CheckCircle, Help, Clock, Bell,
        Render, Pixelate, Sheet, Directions, Motion, Unit, Building, Effect, Projectile, TeamColor, Color, Eye, Map, Tiles, Game,
        Pc, Server, Job, Queue, Inspect, Cpu, Test, Mod, Login, Logout, User, Link, Language, Theme,
    };
}
