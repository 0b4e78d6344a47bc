using System;
using System.Collections.Generic;
using System.IO;

namespace DorraTra.UI.Services;

/// <summary>
/// Decides how the preview pane shows a file: by extension for images, media and text, with
/// everything else left to the shell's preview handler (or a text sniff when there is none).
/// Also tells cloud placeholders apart, whose reading would download them.
/// </summary>
internal static class FilePreviewClassifier
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".ico",
        ".wdp", ".jxr", ".webp", ".heic", ".heif",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp", ".m2ts",
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".mid", ".midi",
    };

    /// <summary>Plain-text formats that skip the preview handler; others are sniffed after it.</summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".markdown", ".json", ".jsonc", ".xml", ".xaml", ".csv", ".tsv", ".ini",
        ".cfg", ".conf", ".config", ".yaml", ".yml", ".toml", ".env", ".reg", ".srt", ".cs", ".csx",
        ".csproj", ".props", ".targets", ".sln", ".resx", ".js", ".mjs", ".ts", ".tsx", ".jsx", ".css",
        ".py", ".ps1", ".psm1", ".psd1", ".bat", ".cmd", ".sh", ".c", ".h", ".cpp", ".hpp", ".java",
        ".go", ".rs", ".sql", ".gitignore", ".gitattributes", ".editorconfig",
    };

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS.</summary>
    private const FileAttributes RecallAttributes = (FileAttributes)0x00040000 | (FileAttributes)0x00400000;

    /// <summary>
    /// Folder for a directory, Image/Video/Audio/Text by extension, Text for an empty file,
    /// Unavailable with no path, otherwise Shell.
    /// </summary>
    internal static FlowPreviewContentKind Classify(string path, bool isDirectory, long size)
    {
        if (isDirectory) return FlowPreviewContentKind.Folder;
        if (string.IsNullOrWhiteSpace(path)) return FlowPreviewContentKind.Unavailable;

        var ext = Path.GetExtension(path);
        if (ImageExtensions.Contains(ext)) return FlowPreviewContentKind.Image;
        if (VideoExtensions.Contains(ext)) return FlowPreviewContentKind.Video;
        if (AudioExtensions.Contains(ext)) return FlowPreviewContentKind.Audio;
        // An empty file has nothing for a decoder or handler to show.
        if (size == 0 || TextExtensions.Contains(ext) || TextExtensions.Contains(Path.GetFileName(path)))
            return FlowPreviewContentKind.Text;
        return FlowPreviewContentKind.Shell;
    }

    /// <summary>
    /// True for a cloud placeholder (online-only or offline) whose content is not on disk;
    /// false when the attributes cannot be read.
    /// </summary>
    internal static bool IsCloudOnlyPath(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            return (attributes & (RecallAttributes | FileAttributes.Offline)) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the head of a file reads as text: a BOM or UTF-16 pattern, or no NUL byte and at
    /// most one control byte in twenty besides tab, line breaks, form feed and escape.
    /// </summary>
    internal static bool LooksLikeText(ReadOnlySpan<byte> head)
    {
        if (PreviewTextDecoder.DetectBom(head, out _) > 0 || PreviewTextDecoder.GuessUtf16WithoutBom(head) is not null)
            return true;

        int control = 0;
        foreach (var b in head)
        {
            if (b == 0) return false;
            if (b < 0x20 && b is not (0x09 or 0x0A or 0x0C or 0x0D or 0x1B)) control++;
        }
        return control * 20 <= head.Length;
    }
}
