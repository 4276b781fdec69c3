/*
 * Shows the bound controller's Python, worker and model paths, model type, language, decode mode
 * and hotkey, lists its log, and runs a worker self-test or restart. Bind must come first: before
 * it the methods that read the controller return early, and the two worker buttons stay disabled.
 * Bind keeps the text in step with config and language events and rebuilds the log on each append.
 * Both buttons are enabled only when the controller is ready and the given state is "idle" or
 * "error". After either action, that rule is applied again to the controller's current state.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorbeza.App;

/// <summary>Страница «Диагностика»: пути, модель, горячая клавиша, кнопки worker'а, журнал.</summary>
public partial class DiagnosticsView : UserControl
{
    private AppController? _controller;

    public DiagnosticsView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        // Fill once right away so the page shows values before the first change event.
        FillConfig();
        controller.ConfigChanged += FillConfig;
        // The event argument is ignored; the language label is read again from Config.
        controller.LanguageChanged += _ => { FillConfig(); };
        // The log can grow on a pool thread, so the list is rebuilt on the UI thread.
        controller.LogAppended += () => Dispatcher.BeginInvoke(RebuildLog);
        RebuildLog();
    }

    private void FillConfig()
    {
        if (_controller is null) return;
        PythonPathText.Text = _controller.Config.PythonPath;
        WorkerPathText.Text = _controller.Config.WorkerPath;
        ModelPathText.Text = _controller.Config.ModelDirectory;
        // Any decode mode other than exactly "accuracy" is shown as greedy, and any language other
        // than "ru" is shown as en.
        var mode = _controller.Config.DecodeMode == "accuracy"
            ? "beam search (точность)"
            : "greedy (скорость)";
        ModelTypeText.Text = _controller.ActiveModelType
            + $" · {(_controller.Config.Language == "ru" ? "ru — русский" : "en — english")} · {mode}";
        HotkeyText.Text = _controller.Config.Hotkey + " — удерживайте и говорите; отпустили — вставка; Esc — отмена";
    }

    /// <summary>
    /// Only the buttons follow the state here; the log is left as it is.
    /// </summary>
    public void NotifyStateChanged(string state) => RefreshWorkerButtons(state);

    /// <summary>Обновляет доступность кнопок worker'а и журнал.</summary>
    public void Refresh()
    {
        if (_controller is null) return;
        RefreshWorkerButtons(_controller.State);
        RebuildLog();
    }

    private void RefreshWorkerButtons(string state)
    {
        // The pattern binds tighter than &&, so this is IsReady && (state is "idle" or "error"):
        // ready with "recording" gives false, and not ready gives false in any state.
        var enabled = _controller?.IsReady == true && state is "idle" or "error";
        SelfTestButton.IsEnabled = enabled;
        RestartButton.IsEnabled = enabled;
    }

    private void RebuildLog()
    {
        if (_controller is null) return;
        // The whole list is recreated on each call rather than appended to, so the order always
        // matches the log.
        LogList.Items.Clear();
        for (var i = _controller.Log.Count - 1; i >= 0; i--) // новые сверху
        {
            var entry = _controller.Log[i];
            LogList.Items.Add(new ListBoxItem
            {
                Style = (Style)FindResource("LogItemStyle"),
                Content = $"{entry.Time:HH:mm:ss}  {entry.Text}",
            });
        }
    }

    private async void SelfTest_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // Only the clicked button is disabled while awaiting; the restart button keeps its state.
        SelfTestButton.IsEnabled = false;
        WorkerResultText.Foreground = FindResource("TextDimBrush") as System.Windows.Media.Brush;
        WorkerResultText.Text = "Проверка: отправляю тональный сигнал в worker…";
        try
        {
            // The recognized text returned by the worker is shown in quotes; any exception is
            // caught and its message shown in the error brush.
            var text = await _controller.SelfTestAsync();
            WorkerResultText.Foreground = FindResource("SuccessBrush") as System.Windows.Media.Brush;
            WorkerResultText.Text = "worker ok: «" + text + "»";
        }
        catch (Exception ex)
        {
            WorkerResultText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;
            WorkerResultText.Text = "worker error: " + ex.Message;
        }
        finally
        {
            // Re-enabling goes through the readiness rule, so a worker that is no longer ready
            // leaves both buttons disabled.
            RefreshWorkerButtons(_controller.State);
        }
    }

    private async void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // Same flow as the self-test: disable, show progress, await, show outcome, recompute the
        // buttons.
        RestartButton.IsEnabled = false;
        WorkerResultText.Foreground = FindResource("TextDimBrush") as System.Windows.Media.Brush;
        WorkerResultText.Text = "Перезапуск STT-worker…";
        try
        {
            await _controller.RestartWorkerAsync();
            WorkerResultText.Foreground = FindResource("SuccessBrush") as System.Windows.Media.Brush;
            WorkerResultText.Text = "worker перезапущен";
        }
        catch (Exception ex)
        {
            WorkerResultText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;
            WorkerResultText.Text = "worker error: " + ex.Message;
        }
        finally
        {
            RefreshWorkerButtons(_controller.State);
        }
    }
}
