/*
 * Loads a 16-bit PCM WAV file into mono float samples at 16000 Hz. ReadAsync takes format fields
 * from the header, walks the chunks to find data and scales samples to floats, then averages
 * channels and linearly resamples only when the file is not already mono at 16 kHz.
 */
namespace Lorbeza.Core;

public static class WavReader
{
    public static async Task<float[]> ReadAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        if (bytes.Length < 44) throw new InvalidDataException("WAV too short");
        // Format fields are read at fixed offsets, which assumes the fmt chunk comes first, right
        // after the RIFF header.
        var channels = BitConverter.ToInt16(bytes, 22);
        var sampleRate = BitConverter.ToInt32(bytes, 24);
        var bits = BitConverter.ToInt16(bytes, 34);
        if (bits != 16) throw new InvalidDataException($"Only PCM16 supported, got {bits}");
        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var size = BitConverter.ToInt32(bytes, offset + 4);
            var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            if (id == "data")
            {
                var start = offset + 8;
                // The declared size is read unsigned and clamped to the bytes present, so a truncated
                // file, or one whose size is the all-ones "unknown" marker, yields what exists. It is
                // divided by 2 for 16-bit samples.
                var count = (int)Math.Min((uint)size, (uint)(bytes.Length - start)) / 2;
                var pcm = new float[count];
                // Dividing by 32768 maps the 16-bit range to -1 up to just under 1.
                for (var index = 0; index < count; index++) pcm[index] = BitConverter.ToInt16(bytes, start + index * 2) / 32768f;
                if (channels == 1 && sampleRate == 16_000) return pcm;
                var mono = channels > 1 ? Downmix(pcm, channels) : pcm;
                return sampleRate == 16_000 ? mono : ResampleLinear(mono, sampleRate);
            }
            // A chunk of odd size is followed by a pad byte, so the next chunk starts one byte
            // further on.
            offset += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV data chunk not found");
    }

    private static float[] Downmix(float[] input, int channels)
    {
        // Interleaved frames are averaged; a trailing partial frame is dropped.
        var output = new float[input.Length / channels];
        for (var index = 0; index < output.Length; index++)
        {
            var sum = 0f;
            for (var channel = 0; channel < channels; channel++) sum += input[index * channels + channel];
            output[index] = sum / channels;
        }
        return output;
    }

    private static float[] ResampleLinear(float[] input, int sampleRate)
    {
        var targetCount = (int)(input.Length * 16_000d / sampleRate);
        var output = new float[targetCount];
        for (var index = 0; index < targetCount; index++)
        {
            // Example: 4 input samples at 32000 Hz give 2 outputs at positions 0 and 3, so both
            // endpoints are kept exactly.
            var position = index * (double)(input.Length - 1) / Math.Max(targetCount - 1, 1);
            var lower = (int)position;
            var upper = Math.Min(lower + 1, input.Length - 1);
            var fraction = (float)(position - lower);
            output[index] = input[lower] * (1 - fraction) + input[upper] * fraction;
        }
        return output;
    }
}
