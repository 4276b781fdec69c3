using System.Runtime.InteropServices;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Короткие звуки — синусоидальный тон без файлов: WAV пишется в памяти и играет через winmm.</summary>
public static class AppSounds
{
    /// <summary>
    /// Tone sample rate; the header below writes the same rate, so both must change together.
    /// </summary>
    private const int Rate = 22050;
    private const uint SndAsync = 0x0001;
    private const uint SndMemory = 0x0004;
    private static readonly object PlayLock = new();
    /// <summary>
    /// Keeps the buffer of the sound now playing pinned until the next Play replaces it.
    /// </summary>
    private static GCHandle _playing;

    public static bool Enabled { get; set; } = true;

    /// <summary>Гейн 0..100, поверх базовой громкости тона: 100 — прежний уровень, ниже мягче.</summary>
    public static int VolumePercent { get; set; } = 55;

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(byte[] data, nint module, uint flags);

    public static void Play(UiSound sound)
    {
        if (!Enabled)
        {
            return;
        }
        (double frequency, int durationMs) = sound switch
        {
            UiSound.RecordStart => (880, 130),
            UiSound.RecordStop => (520, 130),
            // Начало совещания — отдельный, более длинный тон.
            UiSound.MeetingStart => (660, 160),
            _ => (440, 100),
        };
        try
        {
            byte[] wav = Synthesize(frequency, durationMs);
            // Async+Memory: winmm читает данные во время воспроизведения — массив держится закреплённым.
            lock (PlayLock)
            {
                // The new buffer is pinned before playback starts; the old one is freed only
                // after, because a new async PlaySound call stops the previous sound.
                GCHandle handle = GCHandle.Alloc(wav, GCHandleType.Pinned);
                PlaySound(wav, nint.Zero, SndAsync | SndMemory);
                if (_playing.IsAllocated)
                {
                    _playing.Free();
                }
                _playing = handle;
            }
        }
        catch (Exception)
        {
            // Звук — косметика; ошибка его не должна мешать диктовке.
        }
    }

    private static byte[] Synthesize(double frequency, int durationMs)
    {
        // At 130 ms: 22050 × 130 / 1000 = 2866.5, truncated to 2866 samples, 5732 bytes.
        int count = (int)(Rate * durationMs / 1000.0);
        const double peak = 0.28;
        double gain = peak * Math.Clamp(VolumePercent, 0, 100) / 100.0;
        var pcm = new byte[count * 2];
        for (int index = 0; index < count; index++)
        {
            // Linear fade from 1 toward 0 over the tone.
            double envelope = 1.0 - index / (double)count; // затухание, щелчка не будет
            double wave = Math.Sin(2 * Math.PI * frequency * index / Rate) * gain * envelope;
            // Amplitude never exceeds 0.28, so the cast to short cannot overflow; bytes are
            // little-endian as WAV expects.
            BitConverter.GetBytes((short)(wave * short.MaxValue)).CopyTo(pcm, index * 2);
        }
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer flushes the header on dispose.
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            int dataSize = pcm.Length;
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size excludes the first 8 bytes: 4 for "WAVE" + 24 for the fmt chunk + 8 for
            // the data header = 36, plus the samples.
            writer.Write(36 + dataSize);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);        // PCM
            writer.Write((short)1);        // mono
            writer.Write(Rate);
            writer.Write(Rate * 2);        // byteRate
            writer.Write((short)2);        // blockAlign
            writer.Write((short)16);       // bits
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
        }
        // Samples follow the 44-byte header; the writer is already disposed, so they go straight
        // to the stream.
        stream.Write(pcm, 0, pcm.Length);
        return stream.ToArray();
    }
}

/// <summary>
/// Отпечаток устройства: фиксированная метка + machine GUID + имя машины + пользователь.
/// <c>MachineGuid</c> читается из <c>HKLM\SOFTWARE\Microsoft\Cryptography</c>; если машинный GUID
/// недоступен, отпечаток строится без него.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Computed once per process; later registry or user changes are not seen.
    /// </summary>
    private static readonly Lazy<string> LazyCurrent = new(Compute);

    /// <summary>Отпечаток текущей машины/пользователя; кэшируется через <see cref="Lazy{T}"/>.</summary>
    public static string Current => LazyCurrent.Value;

    private static string Compute()
    {
        // Can be null when the value is missing, not a string, or the registry read fails.
        string? machineGuid = ReadMachineGuid();
        return DeviceFingerprint.ComputeStableId(new[]
        {
            "lorbeza-device-v1",
            machineGuid,
            Environment.MachineName,
            Environment.UserName,
        });
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // Registry.GetValue returns null when the key or value does not exist, so "as string"
            // gives null in both cases.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
