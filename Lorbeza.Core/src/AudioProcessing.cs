namespace Lorbeza.Core;

/// <summary>
/// Pre-processing for the decoder input — Whisper hallucinates badly on raw mic audio (silence, uneven gain), so
/// silence is trimmed and gain normalized before transcribing. These are the pure, testable building blocks.
/// </summary>
public static class AudioProcessing
{
    /// <summary>
    /// Trims leading and trailing silence: a frame is "loud" if its RMS ≥ <paramref name="threshold"/>; the result
    /// keeps everything from the first loud frame minus <paramref name="padMs"/> to the last loud frame plus
    /// <paramref name="padMs"/> (padding avoids clipping the first/last syllable). Returns the input unchanged if
    /// there's no loud frame at all (don't make it worse).
    /// </summary>
    public static float[] TrimSilence(
        float[] samples, float threshold = 0.008f, int frameMs = 30, int padMs = 280, int sampleRate = 16000)
    {
        if (samples.Length == 0)
        {
            return samples;
        }

        // At 16 kHz with 30 ms frames a frame is 480 samples. Math.Max keeps it at least 1 so both
        // scans always advance.
        var frame = Math.Max(1, (sampleRate * frameMs) / 1000);
        float FrameRms(int start)
        {
            var end = Math.Min(start + frame, samples.Length);
            if (end <= start)
            {
                return 0f;
            }

            double sum = 0;
            for (var i = start; i < end; i++)
            {
                sum += samples[i] * samples[i];
            }

            return (float)Math.Sqrt(sum / (end - start));
        }

        // With the defaults, the padding is 16000 * 280 / 1000 = 4480 samples on each side.
        var pad = (sampleRate * padMs) / 1000;

        var firstLoud = 0;
        // The scan moves in whole frames, so firstLoud is the start of the first frame whose RMS
        // reaches the threshold, not the exact loud sample.
        while (firstLoud < samples.Length && FrameRms(firstLoud) < threshold)
        {
            firstLoud += frame;
        }

        if (firstLoud >= samples.Length)
        {
            return samples; // nothing loud at all — leave it alone
        }

        // Padding is clamped to the start of the buffer. The backward scan below uses this padded
        // start as its floor.
        firstLoud = Math.Max(0, firstLoud - pad);

        var lastEnd = samples.Length;
        // The scan stops one frame above firstLoud so it never crosses the start. Math.Max
        // prevents a negative frame start when lastEnd is near zero.
        while (lastEnd > firstLoud + frame && FrameRms(Math.Max(0, lastEnd - frame)) < threshold)
        {
            lastEnd -= frame;
        }

        lastEnd = Math.Min(samples.Length, lastEnd + pad);
        if (lastEnd <= firstLoud)
        {
            return samples;
        }

        return samples[firstLoud..lastEnd];
    }

    /// <summary>
    /// Normalizes overall loudness toward <paramref name="targetRms"/> (a modest gain) while keeping the absolute
    /// peak at or below <paramref name="peakCeiling"/> so there's no clipping. Returns the input unchanged when the
    /// signal is essentially silent or already near the target.
    /// </summary>
    public static float[] Normalize(float[] samples, float targetRms = 0.2f, float peakCeiling = 0.95f)
    {
        if (samples.Length == 0)
        {
            return samples;
        }

        double sumSquares = 0;
        float peak = 0;
        foreach (var sample in samples)
        {
            sumSquares += sample * sample;
            peak = Math.Max(peak, Math.Abs(sample));
        }

        var rms = (float)Math.Sqrt(sumSquares / samples.Length);
        // Below this level the gain would be at least 0.2 / 1e-5 = 20000, which would mostly
        // amplify noise.
        if (rms <= 1e-5)
        {
            return samples;
        }

        var gain = targetRms / rms;
        // For example, rms 0.05 and peak 0.5 give a gain of 4, which would push the peak to 2.0.
        // The gain drops to 0.95 / 0.5 = 1.9. Gain can also fall below 1 and quiet loud input.
        if ((peak * gain) > peakCeiling)
        {
            gain = peakCeiling / peak;
        }

        // Within 1% of unity the same array is returned and no copy is made.
        if (Math.Abs(gain - 1f) <= 0.01)
        {
            return samples; // already there
        }

        return samples.Select(sample => sample * gain).ToArray();
    }
}
