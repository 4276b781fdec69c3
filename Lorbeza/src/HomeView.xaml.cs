/*
 * Builds a dashboard from history entries filtered by the period chosen in PeriodBox. It shows
 * totals for words, average speed, distinct source apps and estimated hours saved, plus a list of
 * entries with play, copy, paste, info, expand and delete actions. Bind stores the controller and
 * navigation callback and refreshes at once, and actions that change data or filters call Refresh
 * again. A typing test stores the user's measured speed in the config when it exceeds 5 WPM, and
 * that speed feeds the hours figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lorbeza.Service;

namespace Lorbeza.App;

public partial class HomeView : UserControl
{
    private AppController? _controller;
    private Action<string>? _navigate;
    private bool _showAll;
    private readonly MediaPlayer _player = new();

    public HomeView()
    {
        InitializeComponent();
        // Stopping at the end rewinds the player so the same recording can be played again.
        _player.MediaEnded += (_, _) => _player.Stop();
    }

    public void Bind(AppController controller, Action<string> navigate)
    {
        _controller = controller;
        _navigate = navigate;
        Refresh();
    }

    private void GoDictation() => _navigate?.Invoke("dictation");
    private void GoSettings() => _navigate?.Invoke("settings");
    private void GoModes() => _navigate?.Invoke("modes");
    private void GoDictionary() => _navigate?.Invoke("dictionary");

    private IReadOnlyList<HistoryEntry> FilteredEntries()
    {
        if (_controller is null) return Array.Empty<HistoryEntry>();
        // Index 0, 1 and 2 keep the last day, week and 30 days; any other index, including -1 with
        // nothing selected, keeps everything.
        var cutoff = PeriodBox.SelectedIndex switch
        {
            0 => DateTime.Now.AddDays(-1),
            1 => DateTime.Now.AddDays(-7),
            2 => DateTime.Now.AddDays(-30),
            _ => DateTime.MinValue,
        };
        return _controller.History.Recent(5000).Where(entry => entry.Time >= cutoff).ToArray();
    }

    public void Refresh()
    {
        if (_controller is null) return;
        var entries = FilteredEntries();
        var words = entries.Sum(entry => entry.Words);
        var seconds = entries.Sum(entry => entry.DurationSeconds);
        var apps = entries.Where(entry => !string.IsNullOrWhiteSpace(entry.SourceApp))
            .Select(entry => entry.SourceApp!).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Clamped to at least 1 so the hours estimate never divides by zero.
        var configuredWpm = Math.Max(1, _controller.Config.TypingWpm);
        WordsText.Text = words.ToString("N0");
        // Average speed over recorded time: 600 words over 300 seconds is 600 / 5 = 120 WPM, and
        // with no duration a dash is shown.
        WpmText.Text = seconds > 0 ? $"{words / (seconds / 60.0):F0}" : "—";
        AppsText.Text = apps.ToString("N0");
        // Hours the same words would take to type at the configured speed: 6000 words at 40 WPM is
        // 150 minutes, shown as 2.5.
        HoursText.Text = $"{words / (double)configuredWpm / 60.0:F1}";
        // The collapsed view shows the first five filtered entries, in the order History.Recent
        // returned them.
        var recent = _showAll ? entries : entries.Take(5).ToArray();
        RecentList.ItemsSource = recent;
        EmptyText.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowAllButton.Content = _showAll ? "Свернуть" : "Показать все";
    }

    private void Period_SelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        _showAll = !_showAll;
        Refresh();
    }

    /// <summary>
    /// Item controls carry their HistoryEntry in Tag, which is how each handler below finds its
    /// entry.
    /// </summary>
    private static HistoryEntry? Entry(object sender) => (sender as FrameworkElement)?.Tag as HistoryEntry;

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        var entry = Entry(sender);
        // Returns when there is no recording path or the file is gone; stopping first lets a new
        // file replace a clip still playing.
        if (entry?.RecordingPath is not { } path || !File.Exists(path)) return;
        _player.Stop();
        _player.Open(new Uri(path, UriKind.Absolute));
        _player.Play();
    }

    private static void ToggleExpanded(TextBlock text)
    {
        // Ellipsis trimming marks the collapsed state; expanding removes it and lifts the 40-pixel
        // height cap, and collapsing restores both.
        bool collapsed = text.TextTrimming == TextTrimming.CharacterEllipsis;
        text.TextTrimming = collapsed ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        text.MaxHeight = collapsed ? double.PositiveInfinity : 40;
    }

    private void ExpandText_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBlock text) ToggleExpanded(text);
    }

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        button.Content = button.Content as string == "⌄" ? "⌃" : "⌄";
        // Toggles each HistoryEntry-tagged TextBlock in the StackPanels of the button's parent
        // Grid, so the button must sit directly in that Grid.
        if (VisualTreeHelper.GetParent(button) is not Grid grid) return;
        foreach (var panel in grid.Children.OfType<StackPanel>())
            foreach (var text in panel.Children.OfType<TextBlock>())
                if (text.Tag is HistoryEntry) ToggleExpanded(text);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var entry = Entry(sender);
        if (entry is not null) Clipboard.SetText(entry.Text);
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        var entry = Entry(sender);
        if (entry is null) return;
        // The text is set before Ctrl+V is sent so the paste delivers this entry.
        ClipboardPaste.SetText(entry.Text);
        ClipboardPaste.SendCtrlV();
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        var entry = Entry(sender);
        if (entry is null) return;
        MessageBox.Show(Window.GetWindow(this),
            $"{entry.Time:dd.MM.yyyy HH:mm}\n{entry.Words} слов · {entry.DurationText}\nМодель: {entry.Model}\nИсточник: {entry.SourceApp ?? "—"}\nАудио: {entry.RecordingPath ?? "не сохранено"}",
            "Запись", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deletes only after a Yes answer, then refreshes so the totals drop the entry.
        if (_controller is null || Entry(sender) is not { } entry) return;
        if (MessageBox.Show(Window.GetWindow(this), "Удалить эту запись из истории?", "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _controller.History.Delete(entry);
        Refresh();
    }

    private void ShareStats_Click(object sender, RoutedEventArgs e)
    {
        // Built from the displayed fields, so it reflects the period and values of the last
        // Refresh.
        var text = $"Lorbeza — моя статистика\nСлов: {WordsText.Text}\nСредняя скорость: {WpmText.Text} WPM\n" +
                   $"Приложений: {AppsText.Text}\nЧасов сэкономлено: {HoursText.Text}";
        Clipboard.SetText(text);
        MessageBox.Show(Window.GetWindow(this), text, "Статистика скопирована", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void TypingTest_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // The stopwatch starts before the dialog is built and stops after it closes, so reading
        // the prompt counts toward the time.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var input = new TextBox { MinWidth = 360, Margin = new Thickness(0, 12, 0, 12) };
        var dialog = new Window
        {
            Title = "Тест скорости печати",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = "Наберите фразу и нажмите ОК:\n«быстрая коричневая лиса прыгает через ленивого пса»", TextWrapping = TextWrapping.Wrap },
                    input,
                    new Button { Content = "ОК", IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new Thickness(18, 7, 18, 7) },
                }
            }
        };
        // OK is the panel's last child and sets DialogResult to true; closing the window any other
        // way discards the test.
        if (dialog.Content is StackPanel p && p.Children is { Count: >= 1 } children && children[^1] is Button okButton)
            okButton.Click += (_, _) => dialog.DialogResult = true;
        input.Focus();
        if (dialog.ShowDialog() != true) return;
        stopwatch.Stop();
        var typed = input.Text.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var reference = "быстрая коричневая лиса прыгает через ленивого пса".Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A word counts as correct only at the same position and with an exact, case-sensitive
        // match.
        var correct = typed.Where((word, index) => index < reference.Length && word == reference[index]).Count();
        var minutes = Math.Max(stopwatch.Elapsed.TotalMinutes, 0.001);
        var wpm = typed.Length / minutes;
        var accuracy = correct / (double)Math.Max(reference.Length, 1);
        // Speed is scaled by accuracy: 7 words in 0.25 minutes is 28 WPM, and with 6 of 7 correct
        // about 24 WPM is stored.
        var effective = wpm * accuracy;
        if (effective > 5)
            await _controller.ApplyConfigAsync(_controller.Config with { TypingWpm = (int)Math.Round(effective) });
        Refresh();
        MessageBox.Show(Window.GetWindow(this), $"Скорость: {wpm:F0} WPM, точность {accuracy * 100:F0}% → учтено {effective:F0} WPM", "Результат", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
