namespace Lorbeza.Core;

/// <summary>
/// Pure conversion from whatever the mic gives us — multi-channel, 32-bit float, at the device's sample rate
/// (typically 48 kHz) — to the canonical mono float PCM @16 kHz the decoder expects.
/// </summary>
public static class AudioResampler
{
    /// <summary>
    /// Downmix to mono (simple average across channels) and resample from <paramref name="sampleRate"/> to 16 kHz,
    /// linearly interpolating. Mono input already at 16 kHz is returned as-is; multi-channel input at 16 kHz is
    /// only downmixed.
    /// </summary>
    /// <param name="interleaved">Interleaved samples: <paramref name="channels"/>-deep, <c>length /
    /// channels</c> frames.</param>
    /// <param name="channels">Number of interleaved channels; must be positive.</param>
    /// <param name="sampleRate">The input's own sample rate in hertz.</param>
    public static float[] ToMono16k(float[] interleaved, int channels, int sampleRate)
    {
        if (channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        // This returns the caller's array itself, not a copy.
        if (channels == 1 && sampleRate == 16_000)
        {
            return interleaved;
        }

        // Integer division drops trailing samples that don't fill a whole frame. Fewer samples
        // than channels gives an empty result.
        var frames = interleaved.Length / channels;
        if (frames == 0)
        {
            return Array.Empty<float>();
        }

        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var ch = 0; ch < channels; ch++)
            {
                sum += interleaved[(f * channels) + ch];
            }

            mono[f] = (float)(sum / channels);
        }

        if (sampleRate == 16_000)
        {
            return mono;
        }

        // The product is computed in long because frames * 16000 overflows int past about 134,217
        // frames. For example, 48000 frames at 48 kHz give 16000 outputs.
        var outCount = Math.Max(1, (int)((long)frames * 16_000 / sampleRate));
        var result = new float[outCount];
        for (var o = 0; o < outCount; o++)
        {
            // Output o reads source position o * rate / 16000. At 48 kHz that is every third frame
            // with frac 0. At 44.1 kHz, o = 1 maps to 2.75625.
            var srcPos = (double)o * sampleRate / 16_000d;
            var srcIndex = Math.Min((int)srcPos, frames - 1);
            // Both indices are clamped to the last frame, so the final outputs hold the last value
            // instead of reading past the end.
            var nextIndex = Math.Min(srcIndex + 1, frames - 1);
            var frac = (float)(srcPos - srcIndex);
            result[o] = mono[srcIndex] + ((mono[nextIndex] - mono[srcIndex]) * frac);
        }

        return result;
    }
}
