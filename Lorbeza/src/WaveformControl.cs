/*
 * Draws 64 bars showing the peak level of a history entry's WAV recording. On each data context
 * change the old bars are cleared and the file is read on a worker thread. The result is applied
 * on the UI thread only if the control still shows the same entry. OnRender spaces the bars across
 * the width and centers each one vertically.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Lorbeza.App;

/// <summary>
/// Лёгкий waveform: читает WAV из истории прямо с диска и
/// рисует 64 полоски. Кэширует данные на экземпляре контрола.
/// </summary>
public sealed class WaveformControl : FrameworkElement
{
    private float[] _buckets = Array.Empty<float>();

    public WaveformControl()
    {
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A recycled control drops the previous entry's bars, even when the new one has none.
        _buckets = Array.Empty<float>();
        InvalidateVisual();
        if (e.NewValue is not HistoryEntry entry || entry.RecordingPath is not { } path || !File.Exists(path))
            return;
        _ = Task.Run(() =>
        {
            var buckets = ReadBuckets(path, 64);
            Dispatcher.BeginInvoke(() =>
            {
                // A read that finishes after the data context has moved on is dropped.
                if (!ReferenceEquals(DataContext, entry)) return;
                _buckets = buckets;
                InvalidateVisual();
            });
        });
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (_buckets.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        var brush = TryFindResource("TextFaintBrush") as Brush ?? Brushes.Gray;
        // With 320 pixels, step is 5 and each bar is 3.8 wide, offset 0.6 in its slot; bars never
        // go below 1.5 pixels wide or 2 high.
        double step = ActualWidth / _buckets.Length;
        double barWidth = Math.Max(1.5, step - 1.2);
        for (int i = 0; i < _buckets.Length; i++)
        {
            double h = Math.Max(2, _buckets[i] * ActualHeight);
            drawingContext.DrawRectangle(
                brush,
                null,
                new Rect(i * step + (step - barWidth) / 2, (ActualHeight - h) / 2, barWidth, h));
        }
    }

    private static float[] ReadBuckets(string path, int count)
    {
        try
        {
            byte[] data = File.ReadAllBytes(path);
            // A canonical WAV header is 44 bytes, with channels at offset 22 and bits per sample
            // at 34; only 16-bit audio is drawn.
            if (data.Length < 44)
                return Array.Empty<float>();
            short channels = BitConverter.ToInt16(data, 22);
            short bits = BitConverter.ToInt16(data, 34);
            if (channels <= 0 || bits != 16)
                return Array.Empty<float>();
            // Walks RIFF chunks from offset 12 until the data chunk, and stops at any chunk whose
            // declared size runs past the file.
            int idx = 12;
            while (idx + 8 <= data.Length)
            {
                int size = BitConverter.ToInt32(data, idx + 4);
                if (idx + 8 + size > data.Length)
                    break;
                if (data[idx] == 'd' && data[idx + 1] == 'a' && data[idx + 2] == 't' && data[idx + 3] == 'a')
                {
                    idx += 8;
                    // Frames are split evenly into buckets: 1000 frames into 64 gives bucket 0
                    // frames 0–14 and bucket 1 frames 15–30.
                    int samples = size / 2 / channels;
                    var buckets = new float[count];
                    for (int b = 0; b < count; b++)
                    {
                        int start = (int)((long)b * samples / count);
                        int end = (int)((long)(b + 1) * samples / count);
                        int peak = 0;
                        for (int s = start; s < end; s++)
                        {
                            // Only the first channel of each frame is read.
                            int off = idx + s * channels * 2;
                            if (off + 1 >= data.Length)
                                break;
                            int v = Math.Abs(BitConverter.ToInt16(data, off));
                            if (v > peak)
                                peak = v;
                        }
                        // Dividing by 32768 scales the peak to 0–1, so a full-scale sample fills
                        // the height.
                        buckets[b] = peak / 32768f;
                    }
                    return buckets;
                }
                // An odd-sized chunk is followed by a pad byte, so the next chunk starts one byte
                // later.
                idx += 8 + Math.Max(0, size) + (size & 1);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Array.Empty<float>();
    }
}
