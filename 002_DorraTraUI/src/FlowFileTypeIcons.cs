/*
 * Picks an icon geometry from FlowIcons for a file. ForPath handles the directory case and
 * otherwise pulls the extension and hands it to ForExtension, which normalizes it and matches it
 * against fixed extension groups.
 */
using System.IO;
using System.Windows.Media;

namespace DorraTra.UI;

/// <summary>확장자별로 적절한 아이콘을 돌려주는 단일 진입점.</summary>
public static class FlowFileTypeIcons
{
    public static Geometry ForPath(string path, bool isDirectory = false)
    {
        // The directory flag wins over the path, so a folder named "backup.zip" still gets the
        // folder icon.
        if (isDirectory) return FlowIcons.Folder;
        // A null path becomes empty; a name without an extension yields an empty string and ends
        // in the generic File icon.
        return ForExtension(Path.GetExtension(path ?? string.Empty));
    }

    public static Geometry ForExtension(string ext)
    {
        // Leading dots are stripped and case is folded, so ".PNG", "png" and "Png" all become
        // "png" and give FileImage.
        var e = (ext ?? string.Empty).TrimStart('.').ToLowerInvariant();
        // Unlisted or empty extensions fall through to FlowIcons.File.
        return e switch
        {
            "jpg" or "jpeg" or "png" or "gif" or "bmp" or "webp" or "tif" or "tiff" or "ico" or "svg" or "heic" =>
                FlowIcons.FileImage,

            "mp4" or "mkv" or "avi" or "mov" or "wmv" or "webm" or "m4v" or "ts" or "flv" =>
                FlowIcons.FileVideo,

            "mp3" or "flac" or "aac" or "wav" or "ogg" or "m4a" or "wma" or "opus" =>
                FlowIcons.FileAudio,

            "pdf" =>
                FlowIcons.FilePdf,

            "zip" or "rar" or "7z" or "tar" or "gz" or "bz2" or "xz" or "alz" or "egg" =>
                FlowIcons.FileZip,

            "doc" or "docx" or "hwp" or "hwpx" or "odt" or "rtf" =>
                FlowIcons.FileDoc,

            "xls" or "xlsx" or "csv" or "tsv" or "ods" =>
                FlowIcons.FileSheet,

            "json" or "xml" or "yaml" or "yml" or "toml" or "ini" =>
                FlowIcons.FileJson,

            "cs" or "py" or "js" or "mjs" or "java" or "cpp" or "c" or "h" or "go" or "rs"
            or "ps1" or "sh" or "bat" or "html" or "css" or "xaml" or "sql" =>
                FlowIcons.FileCode,

            "txt" or "log" or "md" =>
                FlowIcons.FileText,

            _ => FlowIcons.File,
        };
    }
}
