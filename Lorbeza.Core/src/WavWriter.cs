/*
 * Writes float samples as a 16-bit mono PCM WAV: a fixed 44-byte header, then two bytes per
 * sample, built in memory and written in one call.
 */
namespace Lorbeza.Core;

/// <summary>Mono PCM16 WAV, the format WavReader reads back.</summary>
public static class WavWriter
{
    public static async Task WriteAsync(float[] samples, int sampleRate, string path)
    {
        // 16,000 samples give a 32,000-byte data chunk, a 32,044-byte file and a RIFF size field
        // of 32,036.
        var bytes = new byte[44 + samples.Length * 2];
        var dataSize = samples.Length * 2;
        void Text(int offset, string value) => System.Text.Encoding.ASCII.GetBytes(value).CopyTo(bytes, offset);
        void Int(int offset, int value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        void Short(int offset, short value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        Text(0, "RIFF");
        Int(4, 36 + dataSize);
        Text(8, "WAVEfmt ");
        // The standard PCM fmt fields follow: chunk length 16, format 1, one channel, byte rate
        // twice the sample rate, block align 2, 16 bits.
        Int(16, 16);
        Short(20, 1);
        Short(22, 1);
        Int(24, sampleRate);
        Int(28, sampleRate * 2);
        Short(32, 2);
        Short(34, 16);
        Text(36, "data");
        Int(40, dataSize);
        for (var index = 0; index < samples.Length; index++)
        {
            // Clamped so a sample past full scale cannot wrap around.
            var value = (short)Math.Round(Math.Clamp(samples[index], -1f, 1f) * 32767f);
            Short(44 + index * 2, value);
        }
        await File.WriteAllBytesAsync(path, bytes);
    }
}
