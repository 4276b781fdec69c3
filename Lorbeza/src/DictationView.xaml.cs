/*
 * Runs the dictation page: it shows the session state, microphone level, model line and last
 * result, and starts or stops recording, switches language, transcribes an audio file and copies
 * the result. The state string given to ApplyState is kept in _state. It decides what the record
 * button does, which hint is shown and whether controller notices appear. ApplyState maps the
 * state through SessionStatePresentation to a label, a dot brush and an orb visual state, and the
 * orb state sets the button's text, icon and colour. Bind wires the microphone combo and the text,
 * notice and language events, then applies the controller's current state.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Страница диктовки: состояние, уровень, микрофон, результат.</summary>
public partial class DictationView : UserControl
{
    private AppController? _controller;
    private MicrophoneComboBinding? _microphones;
    /// <summary>
    /// Empty until Bind calls ApplyState; compared against "recording", "processing", "idle" and
    /// "error".
    /// </summary>
    private string _state = "";

    public DictationView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        _microphones = new MicrophoneComboBinding(controller, MicCombo, includeDefault: true);
        // A new result replaces the previous text and clears any notice.
        controller.TextReady += text =>
        {
            ResultText.Text = text;
            ResultCard.Visibility = Visibility.Visible;
            NoticeText.Text = string.Empty;
        };
        // While recording or processing an empty string is written instead, so a notice is hidden
        // and any earlier one is cleared too.
        controller.Notice += message => NoticeText.Text = _state == "recording" || _state == "processing" ? string.Empty : message;
        controller.LanguageChanged += _ =>
        {
            UpdateModelLine();
        };
        UpdateModelLine();
        SyncLanguageChecks(controller.Config.Language);
        // Applied once here so the button, hint and dot match the state before the first change.
        ApplyState(controller.State);
    }

    public void ApplyState(string state)
    {
        _state = state;
        var presentation = SessionStatePresentation.For(state);
        StateText.Text = presentation.Label;
        StateDot.Fill = (System.Windows.Media.Brush)FindResource(presentation.DotBrushKey);
        // Passing null removes any running Opacity animation; without it the pulse from an earlier
        // recording would keep overriding the opacity set next.
        StateDot.BeginAnimation(OpacityProperty, null);
        StateDot.Opacity = 1d;
        // The pulse is started only for recording; every other state leaves the dot solid.
        if (state == "recording") ((Storyboard)Resources["DotPulse"]).Begin(StateDot);

        // Every state change clears the notice line.
        NoticeText.Text = string.Empty;
        HintText.Text = BuildHint();
        ApplyRecordButton(presentation.Orb);
    }

    public void ApplyLevel(double rms, double peak)
    {
        // The bar shows the peak clamped to 0..1, so 1.3 shows as full; the text shows rms through
        // LevelMeter.LinearToDb, rounded to a whole number.
        LevelBar.Value = Math.Clamp(peak, 0d, 1d);
        LevelDbText.Text = $"{LevelMeter.LinearToDb(rms):F0} dB";
    }

    private void ApplyRecordButton(OrbVisualState state)
    {
        // Disabled only while processing; in Recording it stays enabled so a second click stops.
        RecordButton.IsEnabled = state != OrbVisualState.Processing;
        // The mic icon is hidden in Recording and Processing, and the stop icon is shown only in
        // Recording, so Processing shows neither.
        RecordIconMic.Visibility = state is OrbVisualState.Recording or OrbVisualState.Processing ? Visibility.Collapsed : Visibility.Visible;
        RecordIconStop.Visibility = state == OrbVisualState.Recording ? Visibility.Visible : Visibility.Collapsed;
        switch (state)
        {
            case OrbVisualState.Recording:
                RecordButtonText.Text = "Остановить и вставить";
                RecordButton.Background = (System.Windows.Media.Brush)FindResource("RecordBrush");
                break;
            case OrbVisualState.Processing:
                RecordButtonText.Text = "Распознавание…";
                RecordButton.Background = (System.Windows.Media.Brush)FindResource("BgCardHoverBrush");
                break;
            case OrbVisualState.Done:
                RecordButtonText.Text = "Повторить диктовку";
                RecordButton.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
                break;
            // Every other orb state gets the start text and accent colour.
            default:
                RecordButtonText.Text = "Начать диктовку";
                RecordButton.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
                break;
        }
    }

    private string BuildHint()
    {
        // Falls back to "f8" for the hint while no controller is bound.
        var hotkey = _controller?.Config.Hotkey ?? "f8";
        if (_state == "processing") return "Подождите, пока завершится распознавание…";
        if (_state == "error") return "Проверьте параметры на странице «Диагностика»";
        return $"Кнопка или {hotkey} — начать · повторное нажатие — стоп и вставка текста · удерживайте {hotkey} и отпустите · Esc — отмена";
    }

    private void UpdateModelLine()
    {
        if (_controller is null) return;
        var mode = _controller.Config.DecodeMode == "accuracy" ? "точность" : "скорость";
        ModelText.Text = $"Модель: {_controller.ModelDisplayName} · тип {_controller.ActiveModelType} · язык {(_controller.Config.Language == "ru" ? "RU" : "EN")} · режим: {mode}";
    }

    private void SyncLanguageChecks(string language)
    {
        // Any code other than "en" checks RU, so an unknown language shows as Russian.
        LangRu.IsChecked = language != "en";
        LangEn.IsChecked = language == "en";
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // A click in any other state, such as processing, does nothing.
        if (_state == "recording") _controller.StopRecording();
        else if (_state == "idle" || _state == "error") _controller.StartRecording();
    }

    private async void Lang_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || sender is not ToggleButton button) return;
        // A button with no string Tag is treated as "ru".
        var code = button.Tag as string ?? "ru";
        // The toggles follow the click at once, before the switch is awaited.
        SyncLanguageChecks(code);
        try
        {
            // The model line is redrawn only when the switch reports true.
            if (await _controller.SetLanguageAsync(code))
            {
                UpdateModelLine();
            }
        }
        finally
        {
            // A refused or failed switch leaves the active language, so the toggles show it again.
            SyncLanguageChecks(_controller.Config.Language);
        }
    }

    private async void File_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // The filter offers both formats together and each one alone.
        var dialog = new OpenFileDialog
        {
            Title = "Распознать файл",
            Filter = "Аудио (wav, m4a)|*.wav;*.m4a|WAV PCM16|*.wav|M4A (нужен ffmpeg)|*.m4a",
        };
        if (dialog.ShowDialog() != true) return;

        NoticeText.Text = string.Empty;
        // The label is set directly here; the finally block restores it from the controller's
        // state.
        StateText.Text = "Распознаю файл…";
        try
        {
            var result = await _controller.TranscribeFileAsync(dialog.FileName);
            // A whitespace-only result counts as empty and leaves the previous result card
            // untouched.
            if (string.IsNullOrWhiteSpace(result))
                NoticeText.Text = "Файл распознан пусто";
            else
            {
                ResultText.Text = result;
                ResultCard.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            NoticeText.Text = ex.Message;
        }
        finally
        {
            ApplyState(_controller.State);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only results are not copied.
        if (string.IsNullOrWhiteSpace(ResultText.Text)) return;
        System.Windows.Clipboard.SetText(ResultText.Text);
        NoticeText.Text = string.Empty;
    }
}
