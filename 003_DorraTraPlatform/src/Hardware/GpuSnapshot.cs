using System;

namespace DorraTra.Platform.Hardware;

/// <summary>GPU 사용률과 전용 VRAM 사용량의 한 번 측정값. 읽지 못한 항목은 null.</summary>
public readonly record struct GpuSnapshot(int? GpuPercent, long? VramUsedBytes, long? VramTotalBytes)
{
    /// <summary>전용 VRAM 사용 비율(0~100). 사용량이나 전체 용량을 모르면 null.</summary>
    public int? VramPercent =>
        VramUsedBytes is { } used && VramTotalBytes is { } total && total > 0
            ? Math.Clamp((int)Math.Round(used * 100d / total), 0, 100)
            : null;
}
