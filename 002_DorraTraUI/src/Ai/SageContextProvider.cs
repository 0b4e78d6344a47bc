using DorraTra.Core.Logging;
using DorraTra.Platform.Ai;

namespace DorraTra.UI.Ai;

/// <summary>
/// 현재 앱에서 AI 컨텍스트로 잡히는 항목 하나.
/// </summary>
public sealed record SageContextItem(
    string Id,
    string Label,
    SageItemKind Kind,
    Func<CancellationToken, Task<SageContent>> Load,
    bool Sensitive = false,
    int MaxChars = 12000)
{
    /// <summary>고정 텍스트를 내용으로 하는 항목.</summary>
    public static SageContextItem Text(string id, string label, string text, bool sensitive = false, SageItemKind kind = SageItemKind.Text, int maxChars = 12000) =>
        new(id, label, kind, _ => Task.FromResult(SageContent.FromText(text)), sensitive, maxChars);

    /// <summary>이미지 항목 — 기본으로 민감 항목이다.</summary>
    public static SageContextItem Image(string id, string label, Func<CancellationToken, Task<SageContent>> load, bool sensitive = true) =>
        new(id, label, SageItemKind.Image, load, sensitive, 12000);
}

/// <summary>프롬프트 템플릿 하나.</summary>
public sealed record SagePromptTemplate(
    string Id,
    string Name,
    string Instruction,
    string? System = null,
    SageShape? Shape = null,
    double? Temperature = null,
    string? ApplyActionId = null,
    Func<SageResult, string>? Check = null,
    Func<SageResult, string>? Present = null,
    int? MaxTokens = null);

/// <summary>결과를 앱에 적용.</summary>
public sealed record SageApplyAction(
    string Id,
    string Label,
    Func<SageResult, Task<bool>> Apply,
    Func<SageResult, bool>? CanApply = null)
{
    /// <summary>
    /// 적용 가능 여부. 판정 중 예외는 "적용 가능"으로 굴리지 않는다.
    /// </summary>
    public bool IsApplicable(SageResult result)
    {
        // With no predicate, every result counts as applicable.
        if (CanApply is null) return true;
        try
        {
            return CanApply(result);
        }
        catch (Exception ex)
        {
            // Logging and returning false keeps a throwing check from offering the action; the
            // exception never reaches the caller, so a broken predicate only hides that one
            // action.
            DiagLog.Warn("SagePanel", $"적용 가능 판정 실패({Id}): {ex.Message}");
            return false;
        }
    }
}

/// <summary>
/// 앱별 AI 제공자. SageWindow는 이 제공자의 목록을 그린다.
/// </summary>
public interface ISageContextProvider
{
    string AppId { get; }
    IReadOnlyList<SageContextItem> ContextItems(SageScope scope);
    IReadOnlyList<SagePromptTemplate> Templates(SageScope scope);
    /// <summary>
    /// Implementations of the scoped overload should keep this one meaningful, since the default
    /// scoped overload delegates here.
    /// </summary>
    IReadOnlyList<SageApplyAction> ApplyActions(SagePromptTemplate forTemplate);

    /// <summary>
    /// 이 범위에 대한 타입드(B) 제안기 — null이면 채팅만(A)이다.
    /// </summary>
    SagePromptTemplate? TypedTemplate(SageScope scope) => null; // 기본 구현: 채팅만

    /// <summary>적용 액션의 스코프 문맥 오버로드 — 기본은 문맥 없는 ApplyActions로 위임(무변경 호환).</summary>
    IReadOnlyList<SageApplyAction> ApplyActions(SagePromptTemplate forTemplate, SageScope scope) => ApplyActions(forTemplate);
}

/// <summary>람다로 조립하는 제공자 — 앱 모듈에서는 이걸로 충분하다.</summary>
public sealed class SageContextProvider : ISageContextProvider
{
    /// <summary>
    /// AppId is stored as given; nothing here checks it for null or duplicates across providers.
    /// </summary>
    public SageContextProvider(string appId) { AppId = appId; }

    public string AppId { get; }
    public Func<SageScope, IReadOnlyList<SageContextItem>>? Items { get; init; }
    public Func<SageScope, IReadOnlyList<SagePromptTemplate>>? TemplateList { get; init; }
    public Func<SagePromptTemplate, IReadOnlyList<SageApplyAction>>? Actions { get; init; }
    /// <summary>타입드(B) 제안기 팩토리 — null이면 채팅만.</summary>
    public Func<SageScope, SagePromptTemplate?>? Typed { get; init; }
    /// <summary>스코프 문맥을 받는 적용 액션 팩토리(선택). 지정 시 Actions보다 우선.</summary>
    public Func<SagePromptTemplate, SageScope, IReadOnlyList<SageApplyAction>>? ScopedActions { get; init; }

    /// <summary>
    /// Unset factories, or factories that return null, yield an empty list, so callers never see
    /// null from these members.
    /// </summary>
    public IReadOnlyList<SageContextItem> ContextItems(SageScope scope) => Items?.Invoke(scope) ?? Array.Empty<SageContextItem>();
    public IReadOnlyList<SagePromptTemplate> Templates(SageScope scope) => TemplateList?.Invoke(scope) ?? Array.Empty<SagePromptTemplate>();
    public IReadOnlyList<SageApplyAction> ApplyActions(SagePromptTemplate forTemplate) => Actions?.Invoke(forTemplate) ?? Array.Empty<SageApplyAction>();
    /// <summary>
    /// A null return from ScopedActions also falls back to the unscoped Actions list, not only an
    /// unset ScopedActions.
    /// </summary>
    public IReadOnlyList<SageApplyAction> ApplyActions(SagePromptTemplate forTemplate, SageScope scope) =>
        ScopedActions?.Invoke(forTemplate, scope) ?? ApplyActions(forTemplate);
    /// <summary>
    /// Returning null here means chat only for this scope; an unset Typed gives the same.
    /// </summary>
    public SagePromptTemplate? TypedTemplate(SageScope scope) => Typed?.Invoke(scope);
}
