using System.Reflection;

namespace DorraTra.Core.IO;

/// <summary>
/// 어셈블리에 박힌(embedded) 텍스트 리소스 읽기. 설치물이 어디에 놓여도 쓰는 자산을
/// 디스크 경로 대신 *어셈블리와 함께* 쓰기 위한 것.
/// </summary>
public static class EmbeddedText
{
    /// <param name="assembly">대보는 어셈블리 — 보통 <c>GetType().Assembly</c>.</param>
    /// <param name="logicalName">임베드된 논리 이름(<c>GetManifestResourceNames</c>에 보이는 문자열).</param>
    /// <returns>텍스트, 없으면 <c>null</c>.</returns>
    public static string? Read(Assembly assembly, string logicalName)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        using var stream = assembly.GetManifestResourceStream(logicalName);
        // A missing resource name gives null instead of an exception.
        if (stream == null) return null;
        // StreamReader with default settings detects a BOM and otherwise reads UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
