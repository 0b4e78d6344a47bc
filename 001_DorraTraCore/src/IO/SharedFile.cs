using System.Text;

namespace DorraTra.Core.IO;

/// <summary>
/// 다른 프로세스가 쓰고 있을 수 있는 파일을 읽는다 — 공유 모드(읽기·쓰기·지우기 허용)로 열고,
/// 잠깐의 충돌(공유 위반·권한 거부)은 쉬었다가 다시 읽는다. 없는 파일은 실패와 따로 알린다.
/// </summary>
public static class SharedFile
{
    /// <summary>
    /// 파일 전체를 글월로 읽는다. <paramref name="text"/> 는 <see cref="SharedReadStatus.Success"/> 일 때만 채워지고
    /// 그 밖에는 <c>null</c>. <paramref name="encoding"/> 이 없으면 BOM 을 보고, 없으면 UTF-8 로 읽는다.
    /// </summary>
    public static SharedReadStatus TryReadAllText(string path, out string? text,
        int attempts = 3, int pauseMs = 100, Encoding? encoding = null)
    {
        text = null;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                text = reader.ReadToEnd();
                return SharedReadStatus.Success;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return SharedReadStatus.NotFound;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= attempts) return SharedReadStatus.Failed;
            }
            if (pauseMs > 0) Thread.Sleep(pauseMs);
        }
    }
}
