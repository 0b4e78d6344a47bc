using System.Text;

namespace DorraTra.Core.IO;

/// <summary>
/// 통째 대치 쓰기 — 같은 폴더의 임시 파일에 다 쓰고 디스크에 내린 뒤 대상 이름으로 바꿔 놓는다.
/// 읽는 쪽은 옛 내용이나 새 내용 중 하나만 본다(반쯤 쓴 파일은 보이지 않는다).
/// </summary>
public static class AtomicFile
{
    /// <summary><paramref name="text"/> 를 UTF-8(BOM 없음)로 <paramref name="path"/> 에 통째로 쓴다. 폴더가 없으면 만든다.</summary>
    public static void WriteAllText(string path, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = new UTF8Encoding(false).GetBytes(text ?? "");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            // 옮기지 못했으면 임시 파일만 지운다 — 대상은 옛 내용 그대로다.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
