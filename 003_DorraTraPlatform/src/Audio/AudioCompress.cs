using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Audio;

/// <summary>
/// 녹음 WAV 를 압축한다. WAV 는 16kHz mono 16bit — 1분에 1.9MB 라 질문 파일이 불어난다.
/// 이걸 AAC(M4A) 24kbps 로 바꾸면 말소리 품질은 거의 같은 채 20~30배 줄어든다.
///
/// 압축에 NAudio 나 ffmpeg 를 들이지 않고 WinRT MediaTranscoder 를 쓴다. UWP 미디어 스택이라
/// MSIX/사이닝·배포 경로에 외부 바이너리가 안 생기는 게 이유다. Windows 10/11
/// 에는 컨테이너·코덱이 OS 에 들어 있어 추가 설치가 없다.
///
/// 실패하면 PCM 을 그대로 둔다 — 안 쓰느니 큰 파일이 낫다. 압축한 파일은 임시 공간에서
/// 다 만든 뒤 호출측이 원자 배치하므로(FileAtomic), 여기서는 스트림만 다룬다.
/// </summary>
public static class AudioCompress
{
    /// <summary>압축 비트레이트. 24kbps 는 말이 중심인 녹음에서 20~30배 결과다 — 품질 손실이 좁은 방송 대역 아래라 인지하기 어렵다.</summary>
    public const uint AacBitrate = 24_000;

    /// <summary>
    /// PCM 을 압축해 확장자·바이트까지 고른다 — PCM 이 비거나 WAV 로 남으면 .wav,
    /// 성공하면 .m4a. 호출부가 PCM→WAV→압축 세 단계를 되풀이하던 것을 한 곳으로 모은다.
    /// </summary>
    public static async Task<CompressedAudio> CompressAsync(byte[] pcm, CancellationToken token = default)
    {
        // ToWav runs before the empty check so that even an empty recording comes back as a valid
        // 44-byte WAV with a ".wav" extension.
        var wav = MicRecorder.ToWav(pcm);
        if (pcm.Length == 0)
        {
            return new CompressedAudio(wav, ".wav");
        }
        try
        {
            // Only the exception types listed in the filter below fall back to WAV; anything else,
            // including cancellation through the token, reaches the caller.
            var m4a = await ToM4aAsync(wav, token);
            // A null or zero-length result means the transcoder declined or produced nothing, and
            // is treated the same as a failure.
            if (m4a is not null && m4a.Length > 0)
            {
                return new CompressedAudio(m4a, ".m4a");
            }
            DiagLog.Warn("Audio", "녹음 압축 결과가 비어 WAV 로 남김");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException or TypeLoadException
            or InvalidCastException)
        {
            DiagLog.Warn("Audio", $"녹음 압축 실패 — WAV 로 남김: {ex.Message}");
        }
        // Every path that is not a non-empty M4A ends here, so the caller always gets playable
        // bytes.
        return new CompressedAudio(wav, ".wav");
    }

    /// <summary>WAV(PCM) → M4A(AAC, <see cref="AacBitrate"/>). 실패하면 null — 호출측이 WAV 로 남긴다.</summary>
    public static async Task<byte[]?> ToM4aAsync(byte[] wav, CancellationToken token = default)
    {
        using var input = new InMemoryRandomAccessStream();
        await input.WriteAsync(System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions
            .AsBuffer(wav)).AsTask(token);
        input.Seek(0);

        using var output = new InMemoryRandomAccessStream();
        // The Low quality preset only supplies the container; the next line replaces its audio
        // settings with mono AAC at the recorder's 16 kHz rate and AacBitrate.
        var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Low);
        profile.Audio = AudioEncodingProperties.CreateAac(MicRecorder.SampleRate, channelCount: 1, bitrate: AacBitrate);

        var transcoder = new MediaTranscoder();
        // Preparing before transcoding is what makes CanTranscode and FailureReason available, so
        // an unsupported codec is reported here rather than thrown later.
        var prepared = await transcoder.PrepareStreamTranscodeAsync(input, output, profile).AsTask(token);
        if (!prepared.CanTranscode)
        {
            // 음소거에 막혔거나 코덱이 없거나 — 상관 정보를 로그에 남겨 원인을 좁힌다.
            DiagLog.Warn("Audio", $"이 PC 에서 M4A 로 바꿀 수 없음: {prepared.FailureReason}");
            return null;
        }
        await prepared.TranscodeAsync().AsTask(token);

        // The output size is read only after TranscodeAsync has finished writing; reading it
        // earlier would size the array too small.
        var bytes = new byte[output.Size];
        // The transcode leaves the output position at the end, so it must be rewound before
        // reading or ReadExactly would fail.
        output.Seek(0);
        using var stream = output.AsStreamForRead();
        stream.ReadExactly(bytes);
        return bytes;
    }
}
