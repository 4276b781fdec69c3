/*
 * Shows a small floating pill centred near the top of the primary screen that reflects a dictation
 * session's state: idle, recording with a timer and level bars, processing, or an expanded
 * transcript panel. SetSurface updates the _thinking and _expanded flags and starts or stops the
 * elapsed-time timer. Each state change then calls ApplyLayout, which works out panel visibility,
 * size and shape from those flags and _surface. ShowOverlay then positions and shows the window
 * only if it is not yet visible. Button clicks only raise the four request events, leaving the
 * actual work to whoever subscribes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
namespace Lorbeza.App;

using System;

public partial class RecordingOverlay : Window
{
    private readonly DispatcherTimer _timer;
    private DateTime _startedAt = DateTime.Now;
    /// <summary>
    /// Starts at the enum's default value, so calling SetSurface with that same value returns early
    /// and does nothing.
    /// </summary>
    private OverlaySurface _surface;
    private bool _expanded;
    private bool _thinking;

    public event Action? RecordRequested;
    public event Action? ModeRequested;
    public event Action? StopRequested;
    public event Action? CancelRequested;

    public RecordingOverlay()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Elapsed time is recomputed from _startedAt on every tick rather than counted from ticks,
        // so a late tick cannot make the display drift.
        _timer.Tick += (_, _) => ExpandedTimer.Text = ElapsedTimeFormatter.Format((DateTime.Now - _startedAt).TotalSeconds);
        ApplyLayout();
        ShowOverlay();
    }

    public void SetSurface(OverlaySurface surface)
    {
        // Repeating the current surface is ignored, so a second Recording call does not reset the
        // start time or collapse an expanded panel.
        if (surface == _surface) return;
        _surface = surface;
        if (surface == OverlaySurface.Recording)
        {
            _thinking = false;
            _expanded = false;
            _startedAt = DateTime.Now;
            ExpandedTimer.Text = "0:00";
            _timer.Start();
            ApplyLayout();
            ShowOverlay();
        }
        else if (surface == OverlaySurface.Processing) { _thinking = true; _expanded = false; ExpandedDot.Opacity = 1.0; _timer.Stop(); ApplyLayout(); ShowOverlay(); }
        else
        {
            _thinking = false;
            _expanded = false;
            ExpandedDot.Opacity = 1.0;
            _timer.Stop();
            ApplyLayout();
            ShowOverlay();
        }
    }

    public void SetLevel(double peak)
    {
        // Out-of-range peaks are clamped, giving symmetric bars with maxima 8, 16, 22, 16, 8; for
        // example, peak 0.5 gives Bar3 = 8 + 7 = 15.
        var value = Math.Clamp(peak, 0, 1);
        Bar1.Height = 4 + value * 4;
        Bar2.Height = 6 + value * 10;
        Bar3.Height = 8 + value * 14;
        Bar4.Height = 6 + value * 10;
        Bar5.Height = 4 + value * 4;
    }

    public void SetText(string text)
    {
        TranscriptText.Text = text;
        PlaceholderText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;
        // Layout and showing happen only for non-blank text, so clearing the transcript never pops
        // the window up.
        if (!string.IsNullOrWhiteSpace(text))
        {
            ApplyLayout();
            ShowOverlay();
        }
    }

    public void SetHints(string stopHotkey, string cancelHotkey)
    {
        StopHintText.Text = PrettifyHotkey(stopHotkey);
        CancelHintText.Text = PrettifyHotkey(cancelHotkey);
    }

    private static string PrettifyHotkey(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return "—";
        // Empty pieces are dropped and whitespace is trimmed, so "ctrl + +a" yields the tokens
        // ctrl and a, which become "Ctrl+A".
        var tokens = spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            // Known names map to fixed labels, a one-character key is upper-cased, and any other
            // token gets only its first letter capitalised, so "ctrl+f9" becomes "Ctrl+F9".
            tokens[i] = tokens[i].ToLowerInvariant() switch
            {
                "lalt" => "Alt слева",
                "ralt" or "altgr" => "Alt справа",
                "lwin" => "Win слева",
                "rwin" => "Win справа",
                "control" or "ctrl" => "Ctrl",
                "shift" => "Shift",
                "alt" => "Alt",
                "esc" or "escape" => "Esc",
                "enter" or "return" => "Enter",
                "space" => "Пробел",
                { Length: 1 } single => single.ToUpperInvariant(),
                var other => char.ToUpperInvariant(other[0]) + other[1..],
            };
        }
        return string.Join("+", tokens);
    }

    private void ApplyLayout()
    {
        var idle = _surface == OverlaySurface.Hidden;
        IdlePanel.Visibility = idle && !_expanded ? Visibility.Visible : Visibility.Collapsed;
        ThinkingPanel.Visibility = _thinking ? Visibility.Visible : Visibility.Collapsed;
        CompactPanel.Visibility = !idle && !_thinking && !_expanded ? Visibility.Visible : Visibility.Collapsed;
        ExpandedPanel.Visibility = !_thinking && _expanded ? Visibility.Visible : Visibility.Collapsed;
        // Thinking takes precedence over expanded, and expanded over idle: 88x30, 460x240, 88x28,
        // otherwise 170x30.
        Width = _thinking ? 88 : _expanded ? 460 : idle ? 88 : 170;
        Height = _thinking ? 30 : _expanded ? 240 : idle ? 28 : 30;
        // Half the height rounds the ends into a pill, for example a radius of 15 for height 30.
        Shell.CornerRadius = new CornerRadius(_expanded ? 16 : Height / 2);
        Shell.Background = _expanded ? new SolidColorBrush(MediaColor.FromArgb(242, 38, 38, 46)) : new SolidColorBrush(MediaColor.FromArgb(242, 27, 27, 31));
        // Re-centres only after the window is visible, because ShowOverlay does the first
        // positioning itself.
        if (IsVisible) Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
    }

    private void ShowOverlay()
    {
        // Position is set only on the first show, so a window the user has dragged stays where it
        // is on later calls.
        if (IsVisible) return;
        Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
        Top = 18;
        Show();
    }

    private void Expand_Click(object sender, RoutedEventArgs e) { _expanded = true; ApplyLayout(); }
    private void Collapse_Click(object sender, RoutedEventArgs e) { _expanded = false; ApplyLayout(); }
    private void Record_Click(object sender, RoutedEventArgs e) => RecordRequested?.Invoke();
    private void Mode_Click(object sender, RoutedEventArgs e) => ModeRequested?.Invoke();
    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
    private void Copy_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(TranscriptText.Text)) System.Windows.Clipboard.SetText(TranscriptText.Text); }
    private void Overlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => SetRecordingButtons(true);
    private void Overlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => SetRecordingButtons(false);

    private void SetRecordingButtons(bool visible)
    {
        RecordingButtons.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WaveArea_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Expand_Click(sender, e);

    private void Body_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is called only while the button is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
