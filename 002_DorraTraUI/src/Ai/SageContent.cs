namespace DorraTra.UI.Ai
{
    /// <summary>Sage에 보낼 내용 한 조각.</summary>
    public sealed record SageContent(string Text, byte[] ImagePng = null, int? Width = null, int? Height = null)
    {
        /// <remarks>null은 빈 문자열로 바꾼다.</remarks>
        public static SageContent FromText(string text) => new(text ?? "");
    }
}
