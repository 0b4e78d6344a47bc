namespace DorraTra.Platform.Ocr;

/// <summary>인식 단어 한 개. 좌표는 OCR 에 준 비트맵의 픽셀 — <see cref="FlowOcrResult.Scale"/> 로 원본 좌표로 되돌린다.</summary>
/// <param name="X">왼쪽 가장자리.</param>
/// <param name="Y">위 가장자리.</param>
public sealed record FlowOcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>인식 줄 한 개.</summary>
/// <remarks>
/// OCR 응답의 줄 — 경계와 평균 단어 높이는 <see cref="Words"/>에서 계산한다
/// (단어가 없으면 0).
/// </remarks>
public sealed record FlowOcrLine(string Text, IReadOnlyList<FlowOcrWord> Words)
{
    /// <summary>가장 왼쪽 단어의 X 값.</summary>
    public double Left => Words.Count == 0 ? 0 : Words.Min(w => w.X);

    /// <summary>
    /// Top is the smallest word Y, since Y is each word's top edge.
    /// </summary>
    public double Top => Words.Count == 0 ? 0 : Words.Min(w => w.Y);

    public double Right => Words.Count == 0 ? 0 : Words.Max(w => w.X + w.Width);

    /// <summary>
    /// For words at Y=10 with H=12 and Y=8 with H=20, Bottom is 28. An empty line returns 0 rather
    /// than letting Max throw.
    /// </summary>
    public double Bottom => Words.Count == 0 ? 0 : Words.Max(w => w.Y + w.Height);

    /// <summary>줄에 든 단어 높이들의 평균.</summary>
    public double AverageWordHeight => Words.Count == 0 ? 0 : Words.Average(w => w.Height);
}
