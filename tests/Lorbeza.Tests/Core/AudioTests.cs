using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class AudioTests
{
    [Fact]
    public void TrimSilenceKeepsTheLoudPartWithPadding()
    {
        // Three seconds at 16 kHz is 48000 samples. The loud span 15840..31679 is 15840 samples,
        // and the trim keeps 4480 samples of padding on each side: 15840 + 8960 = 24800.
        var samples = new float[16000 * 3];
        for (var i = 15840; i < 31680; i++) samples[i] = 0.5f;
        var trimmed = AudioProcessing.TrimSilence(samples);
        Assert.Equal(15840 + 2 * 4480, trimmed.Length);
        // The first kept sample is padding taken from the silence before the loud span, and index
        // 4480 is the first loud sample.
        Assert.Equal(0f, trimmed[0]);
        Assert.Equal(0.5f, trimmed[4480]);

        // Audio with nothing above the threshold comes back as the same array, not a copy. Empty
        // input comes back empty.
        var quiet = new float[16000];
        Assert.Same(quiet, AudioProcessing.TrimSilence(quiet));
        Assert.Empty(AudioProcessing.TrimSilence([]));
    }

    [Fact]
    public void NormalizeRaisesGainUnderThePeakCeiling()
    {
        // One 0.5 spike among 0.05 samples caps the gain at 1.9, so the peak lands on the 0.95
        // ceiling and no higher.
        var samples = Enumerable.Repeat(0.05f, 100).Append(0.5f).ToArray();
        var normalized = AudioProcessing.Normalize(samples);
        Assert.Equal(0.95f, normalized.Max(), 4);

        // With no spike the level alone sets the gain: 0.05 becomes 0.2, a gain of 4. Silence and
        // input already at 0.2 are returned as the same instance.
        var steady = Enumerable.Repeat(0.05f, 100).ToArray();
        Assert.Equal(0.2f, AudioProcessing.Normalize(steady)[0], 4);
        var silent = new float[100];
        Assert.Same(silent, AudioProcessing.Normalize(silent));
        var atTarget = Enumerable.Repeat(0.2f, 100).ToArray();
        Assert.Same(atTarget, AudioProcessing.Normalize(atTarget));
    }

    [Fact]
    public void ResamplerDownmixesAndConvertsTo16k()
    {
        // 48000 stereo frames are one second, which gives 16000 mono samples. Each frame averages
        // 0.2 and 0.4 to 0.3.
        var stereo48k = new float[48000 * 2];
        for (var frame = 0; frame < 48000; frame++)
        {
            stereo48k[frame * 2] = 0.2f;
            stereo48k[frame * 2 + 1] = 0.4f;
        }
        var mono = AudioResampler.ToMono16k(stereo48k, 2, 48000);
        Assert.Equal(16000, mono.Length);
        Assert.All(mono, sample => Assert.Equal(0.3f, sample, 5));

        var already = new float[10];
        Assert.Same(already, AudioResampler.ToMono16k(already, 1, 16000));
        // Only whole frames count: [1, 2, 9] with two channels keeps one frame, (1 + 2) / 2 = 1.5,
        // and drops the odd 9. A single sample with two channels makes no frame, so the result is
        // empty.
        Assert.Equal(new[] { 1.5f }, AudioResampler.ToMono16k([1f, 2f, 9f], 2, 16000));
        Assert.Empty(AudioResampler.ToMono16k([1f], 2, 48000));
        Assert.Throws<ArgumentOutOfRangeException>(() => AudioResampler.ToMono16k(already, 0, 16000));
        Assert.Throws<ArgumentOutOfRangeException>(() => AudioResampler.ToMono16k(already, 1, 0));
    }

    [Fact]
    public void CaptureFormatPlanFollowsTheMixFormat()
    {
        // When both flags are true the plan is always the shared Direct16kMono instance. 9
        // channels or 4000 Hz throw InvalidDataException instead of producing a plan.
        Assert.Same(CaptureFormatPlan.Direct16kMono, CaptureFormatNegotiator.PlanFor(2, 48000, true, true));
        var plan = CaptureFormatNegotiator.PlanFor(2, 48000, true, false);
        Assert.True(plan.NeedsResample);
        Assert.False(plan.RequestedCustom);
        Assert.False(CaptureFormatNegotiator.PlanFor(1, 16000, false, false).NeedsResample);
        Assert.Throws<InvalidDataException>(() => CaptureFormatNegotiator.PlanFor(9, 48000, true, true));
        Assert.Throws<InvalidDataException>(() => CaptureFormatNegotiator.PlanFor(1, 4000, true, false));
        Assert.False(CaptureFormatNegotiator.IsMixFormatValid(2, 48000, 24, false));
        Assert.True(CaptureFormatNegotiator.IsMixFormatValid(8, 384000, 32, true));
    }

    [Fact]
    public void LevelMeterSmoothsRmsAndReportsDecibels()
    {
        var meter = new LevelMeter();
        // Feed returns the raw RMS and peak of the block, while RmsLinear moves 35% of the way
        // toward it on each call. From 0: 0.35 * 0.5 = 0.175. Then 0.175 + 0.35 * (0.5 - 0.175) ≈
        // 0.289.
        var (rms, peak) = meter.Feed(Enumerable.Repeat(0.5f, 100).ToArray(), 1);
        Assert.Equal(0.5, rms, 5);
        Assert.Equal(0.5f, peak);
        Assert.Equal(0.175, meter.RmsLinear, 5);
        meter.Feed(Enumerable.Repeat(0.5f, 100).ToArray(), 1);
        Assert.Equal(0.289, meter.RmsLinear, 3);
        // 20 * log10(0.5) ≈ -6.02 dB.
        Assert.Equal(-6.02, meter.PeakDb, 2);

        // Channels are averaged before metering: 0.7 and -0.7 cancel to 0, so RMS and peak are
        // both 0 and the peak is not held from earlier blocks.
        Assert.Equal((0.0, 0f), meter.Feed([0.7f, -0.7f], 2));
        Assert.Equal(0.0, meter.PeakLinear);
        meter.Reset();
        // After Reset the dB readings sit at the -60 floor.
        Assert.Equal(-60, meter.RmsDb);
        Assert.Equal((0.0, 0f), meter.Feed([], 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new LevelMeter(0));
    }

    [Fact]
    public void WavWriterOutputReadsBackAsMono16k()
    {
        var path = Path.GetTempFileName();
        try
        {
            // 1.5 is clipped to 1 when written, and -1 survives at full scale.
            var samples = new[] { 0f, 0.5f, -0.5f, 1.5f, -1f };
            WavWriter.WriteAsync(samples, 16000, path).GetAwaiter().GetResult();
            var back = WavReader.ReadAsync(path).GetAwaiter().GetResult();
            Assert.Equal(5, back.Length);
            Assert.Equal(0.5f, back[1], 3);
            Assert.Equal(-0.5f, back[2], 3);
            Assert.Equal(1f, back[3], 3);
            Assert.Equal(-1f, back[4], 3);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WavReaderDownmixesAndResamplesStereo48k()
    {
        var path = Path.GetTempFileName();
        try
        {
            var frames = 4800;
            // The header is 16-bit PCM, 2 channels, 48 kHz. Byte rate is 48000 * 4 and block align
            // is 4 bytes per frame.
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF"u8.ToArray());
                writer.Write(36 + frames * 4);
                writer.Write("WAVEfmt "u8.ToArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)2);
                writer.Write(48000);
                writer.Write(48000 * 4);
                writer.Write((short)4);
                writer.Write((short)16);
                writer.Write("data"u8.ToArray());
                writer.Write(frames * 4);
                for (var i = 0; i < frames; i++)
                {
                    // 8192 / 32768 = 0.25 and 16384 / 32768 = 0.5, which average to 0.375. 4800
                    // frames at 48 kHz resample to 4800 / 3 = 1600 samples at 16 kHz.
                    writer.Write((short)8192);
                    writer.Write((short)16384);
                }
            }
            var samples = WavReader.ReadAsync(path).GetAwaiter().GetResult();
            Assert.Equal(1600, samples.Length);
            Assert.All(samples, sample => Assert.Equal(0.375f, sample, 4));

            File.WriteAllBytes(path, new byte[10]);
            // The task from ThrowsAsync is awaited through GetResult; without that the assertion
            // would never be observed.
            Assert.ThrowsAsync<InvalidDataException>(() => WavReader.ReadAsync(path)).GetAwaiter().GetResult();
        }
        finally { File.Delete(path); }
    }
}
