namespace DorraTra.UI.Ai
{
    /// <summary>Ask Sage가 줄 수 있는 장 — 판정은 이 값 하나로 한다.</summary>
    /// <remarks>
    /// 값은 제품이 정한다 — 정해지지 않은 장은 Ask Sage를 내밀지 않는다.
    /// </remarks>
    public sealed record SageScope(string Kind, object Target = null, string Text = null)
    {
        /// <summary>사용자가 고른 글자들.</summary>
        public static SageScope Selection(string text, object target = null) => new("selection", target, text);

        /// <summary>항목 하나.</summary>
        public static SageScope Item(object target, string text = null) => new("item", target, text);

        /// <summary>화면 전체.</summary>
        public static SageScope Screen { get; } = new("screen");
    }
}
