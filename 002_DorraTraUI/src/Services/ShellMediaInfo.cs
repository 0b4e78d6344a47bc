using System;
using System.Runtime.InteropServices.ComTypes;
using DorraTra.Core.Logging;
using WinFormsDrawing = System.Drawing;

namespace DorraTra.UI.Services;

/// <summary>The useful fraction of a Shell property store for the remnants media card.</summary>
internal sealed record ShellMediaInfo(
    int? ImageWidth,
    int? ImageHeight,
    TimeSpan? Duration,
    int? FrameWidth,
    int? FrameHeight,
    double? FrameRate)
{
    /// <summary>
    /// Shared instance with every field null, used when no image or video details are available.
    /// </summary>
    internal static readonly ShellMediaInfo Empty = new(null, null, null, null, null, null);
}
