/*
 * Checks the pure helpers behind microphone recording and GPU monitoring: speech detection and WAV
 * wrapping on raw PCM bytes, and turning a GpuSnapshot into a usage value.
 */
using DorraTra.Platform.Audio;
using DorraTra.Platform.Hardware;

namespace DorraTra.Tests.Platform;

public class DeviceTests
{
    [Fact]
    public void Recording_becomes_a_wav_and_only_a_loud_window_counts_as_speech()
    {
        var pcm = new byte[MicRecorder.SampleRate];   // 0.5 s of silence
        Assert.False(MicRecorder.HasSpeechEnergy(pcm));
        (pcm[^2], pcm[^1]) = (0xFF, 0x7F);
        // The last two bytes were set to 0xFF, 0x7F, the largest positive 16-bit little-endian
        // value, so that single loud sample is enough to count as speech.
        Assert.True(MicRecorder.HasSpeechEnergy(pcm));
        // The slice still ends with the loud sample, but it is too short to count.
        Assert.False(MicRecorder.HasSpeechEnergy(pcm[^7998..]));   // under 0.25 s

        // ToWav adds a 44-byte header: the RIFF size (36 plus the data length) at offset 4, the
        // sample rate at 24 and the data length at 40.
        var wav = MicRecorder.ToWav(pcm);
        Assert.Equal(44 + pcm.Length, wav.Length);
        Assert.Equal((36 + pcm.Length, MicRecorder.SampleRate, pcm.Length),
            (BitConverter.ToInt32(wav, 4), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 40)));
    }

    [Fact]
    public void Gpu_usage_needs_known_vram_and_reads_a_missing_percentage_as_0()
    {
        var at = DateTime.UtcNow;
        // Usage needs the total VRAM in the third field, so null or 0 there gives null. A missing
        // percentage reads as 0, and Ratio is 3 GiB / 8 GiB = 0.375.
        Assert.Null(GpuMonitor.ToUsage(new GpuSnapshot(50, 1, null), at));
        Assert.Null(GpuMonitor.ToUsage(new GpuSnapshot(50, 1, 0), at));
        var usage = GpuMonitor.ToUsage(new GpuSnapshot(null, 3L << 30, 8L << 30), at)!;
        Assert.Equal((0, 0.375), (usage.UtilizationPercent, usage.Ratio));
    }
}
