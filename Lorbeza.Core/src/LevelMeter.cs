namespace Lorbeza.Core;

/// <summary>
/// Уровень входа микрофона: пиковый и среднеквадратичный (RMS) в линейной шкале
/// и в децибелах. Используется для индикатора уровня в окне записи — чтобы видеть,
/// что микрофон реально слышит.
/// </summary>
public sealed class LevelMeter
{
    private readonly double _alpha;
    private double _rmsEma;
    private float _lastPeak;

    /// <summary>
    /// Коэффициент сглаживания среднего уровня — чтобы индикатор не мерцал.
    /// </summary>
    private const double SmoothingFactor = 0.35;

    /// <summary>
    /// Zero is rejected because the average would never move. A value of 1 disables smoothing.
    /// </summary>
    public LevelMeter(double smoothing = SmoothingFactor)
    {
        if (smoothing is <= 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(smoothing));
        }

        _alpha = smoothing;
    }

    /// <summary>Сглаженный среднеквадратичный уровень в линейной шкале (0..1).</summary>
    public double RmsLinear { get; private set; }
    /// <summary>Пиковый уровень последнего окна в линейной шкале (0..1).</summary>
    public float PeakLinear => _lastPeak;

    /// <summary>
    /// Добавить окно выборок <paramref name="interleaved"/> с числом каналов
    /// <paramref name="channels"/>. Возвращает (RMS окна, пик) в линейной шкале.
    /// </summary>
    public (double rms, float peak) Feed(float[] interleaved, int channels)
    {
        // Empty input or a non-positive channel count leaves the meter unchanged and returns the
        // current values.
        if (interleaved.Length == 0 || channels <= 0)
        {
            return (RmsLinear, _lastPeak);
        }

        // Samples past the last whole frame are ignored, so 5 samples in stereo count as 2 frames.
        var frames = interleaved.Length / channels;
        if (frames == 0)
        {
            return (RmsLinear, _lastPeak);
        }

        double sumSquares = 0;
        float peak = 0;
        if (channels == 1)
        {
            foreach (var sample in interleaved)
            {
                sumSquares += sample * sample;
                var magnitude = Math.Abs(sample);
                if (magnitude > peak)
                {
                    peak = magnitude;
                }
            }
        }
        else
        {
            for (var frame = 0; frame < frames; frame++)
            {
                float channelSum = 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    channelSum += interleaved[frame * channels + channel];
                }

                // Channels are averaged before squaring, so opposite-phase signals cancel. The
                // peak is that of the mix, not of the loudest channel.
                var averaged = channelSum / channels; // усредняем каналы в моно
                sumSquares += averaged * averaged;
                var magnitude = Math.Abs(averaged);
                if (magnitude > peak)
                {
                    peak = magnitude;
                }
            }
        }

        var instantRms = Math.Sqrt(sumSquares / frames);
        // Example with alpha 0.35 starting from zero: a window at 0.5 gives 0.175, and a second
        // one gives about 0.289.
        _rmsEma = _alpha * instantRms + (1.0 - _alpha) * _rmsEma;
        _lastPeak = peak;
        RmsLinear = _rmsEma;
        // The returned RMS is this window's raw value. The smoothed value lives only in RmsLinear.
        return (instantRms, peak);
    }

    /// <summary>Сглаженный RMS в децибелах; -60 дБ для тишины.</summary>
    public double RmsDb => LinearToDb(RmsLinear);

    /// <summary>Пиковый уровень последнего окна в децибелах; -60 дБ для тишины.</summary>
    public double PeakDb => LinearToDb(_lastPeak);

    /// <summary>Сбросить сглаженный уровень (например, перед новой записью).</summary>
    public void Reset()
    {
        _rmsEma = 0;
        _lastPeak = 0;
        RmsLinear = 0;
    }

    /// <summary>
    /// Anything at or below 1e-6 is clamped to -60 dB. A level of 0.5 gives about -6 dB, and 1.0
    /// gives 0 dB.
    /// </summary>
    public static double LinearToDb(double linear) =>
        linear <= 1e-6 ? -60 : 20.0 * Math.Log10(linear);
}
