namespace Lorbeza.Core;

/// <summary>
/// The capture format we request from WASAPI, and whether we can negotiate for our preferred 16 kHz mono float32
/// directly (AUTOCONVERTPCM) instead of resampling/downmixing ourselves. Defined here (not in Windows-specific code)
/// so it's unit-testable on macOS/Linux CI.
/// </summary>
public sealed record CaptureFormatPlan(int Channels, int SampleRate, bool IsFloat, bool NeedsResample, bool RequestedCustom)
{
    /// <summary>16 kHz mono float32 — what WASAPI hands us when AUTOCONVERTPCM honors our request.</summary>
    public static readonly CaptureFormatPlan Direct16kMono = new(1, 16_000, true, false, true);
}

/// <summary>
/// Pure choice of capture plan from the device mix format and whether the custom 16 kHz mono float
/// request was accepted.
/// </summary>
public static class CaptureFormatNegotiator
{
    /// <summary>
    /// True when the mix format is already exactly what we want: mono @ 16 kHz — the engine can then take raw
    /// samples with no live resampler.
    /// </summary>
    public static bool IsMixFormatDirectlyUsable(int channels, int sampleRate) =>
        channels == 1 && sampleRate == 16_000;

    /// <summary>
    /// Whether the device's mix format is one we can capture from at all — representational checks that hold on any
    /// OS (Linux CI): 1–8 channels, a sane sample rate (8–384 kHz), and a supported bit depth. Float capture needs
    /// 32 bits; integer capture needs 16.
    /// </summary>
    public static bool IsMixFormatValid(int channels, int sampleRate, int bitsPerSample, bool isFloat)
    {
        // Both ranges are inclusive: 1 and 8 channels pass, and so do 8000 and 384000 Hz.
        if (channels < 1 || channels > 8 || sampleRate is < 8_000 or > 384_000)
        {
            return false;
        }

        return isFloat ? bitsPerSample == 32 : bitsPerSample == 16;
    }

    /// <summary>
    /// Picks the capture plan given the device's mix format and whether the OS accepted our custom 16 kHz mono
    /// float32 request. Throws <see cref="InvalidDataException"/> ("unsupported mix format") when the mix format is
    /// representationally invalid (see <see cref="IsMixFormatValid"/>).
    /// </summary>
    public static CaptureFormatPlan PlanFor(int mixChannels, int mixSampleRate, bool mixIsFloat, bool customFormatAccepted)
    {
        // The bit depth is derived from the float flag, so here only the channel count and sample
        // rate can fail the check.
        if (!IsMixFormatValid(mixChannels, mixSampleRate, mixIsFloat ? 32 : 16, mixIsFloat))
        {
            throw new InvalidDataException($"unsupported mix format ch={mixChannels} rate={mixSampleRate} float={mixIsFloat}");
        }

        // An accepted custom request ignores the mix format once it has been validated. Otherwise
        // NeedsResample is false only for mono at 16 kHz, whether float or integer.
        return customFormatAccepted
            ? CaptureFormatPlan.Direct16kMono
            : new CaptureFormatPlan(
                mixChannels,
                mixSampleRate,
                mixIsFloat,
                !IsMixFormatDirectlyUsable(mixChannels, mixSampleRate),
                RequestedCustom: false);
    }
}
