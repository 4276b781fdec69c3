/*
 * Lists the entries from the controller's History.Recent(200) and copies a chosen entry's text to
 * the clipboard. It also exports that loaded list as text or Markdown. Refresh and Export do
 * nothing until Bind has set a controller, and Export reuses the list from the last Refresh.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Lorbeza.App;

public partial class HistoryView : UserControl
{
    private AppController? _controller;
    private IReadOnlyList<HistoryEntry> _entries = System.Array.Empty<HistoryEntry>();

    public HistoryView() => InitializeComponent();

    public void Bind(AppController controller) => _controller = controller;

    public void Refresh()
    {
        if (_controller is null) return;
        // Caches the result so Rebuild and Export work from the same snapshot until the next
        // Refresh.
        _entries = _controller.History.Recent(200);
        Rebuild();
    }

    private void Rebuild()
    {
        HistoryList.Items.Clear();
        foreach (var entry in _entries)
        {
            // Long texts are cut for display: a 300-character entry shows its first 140 characters
            // plus an ellipsis, and the full entry stays in Tag.
            var text = entry.Text.Length > 140 ? entry.Text[..140] + "…" : entry.Text;
            var item = new ListBoxItem
            {
                Style = (Style?)FindResource("LogItemStyle"),
                Content = $"{entry.Time:dd.MM.yyyy HH:mm} · {entry.Words} слов\n{text}",
                Tag = entry
            };
            HistoryList.Items.Add(item);
        }
        var stats = StatsStore.Load();
        // The empty message depends only on the loaded list, so the StatsStore totals are hidden
        // whenever the list is empty.
        StatsText.Text = _entries.Count == 0
            ? "Записей пока нет"
            : $"Записей в списке: {_entries.Count} · Всего слов: {stats.WordsTotal} · Всего сессий: {stats.SessionsTotal}";
    }

    private HistoryEntry? Selected() => (HistoryList.SelectedItem as ListBoxItem)?.Tag as HistoryEntry;

    private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var entry = Selected();
        // Selecting an item already copies its text, so the Copy button re-copies the current
        // selection.
        if (entry is not null) Clipboard.SetText(entry.Text);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var entry = Selected();
        if (entry is null) return;
        Clipboard.SetText(entry.Text);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void ExportTxt_Click(object sender, RoutedEventArgs e) => Export("txt");

    private void ExportMd_Click(object sender, RoutedEventArgs e) => Export("md");

    private void Export(string format)
    {
        if (_controller is null || _entries.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = "Экспорт истории",
            FileName = "lorbeza-history." + format,
            Filter = format == "md" ? "Markdown|*.md" : "Текст|*.txt"
        };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, _controller.History.ExportText(_entries, format));
    }
}
