/*
 * Shows the dictation modes, marking the active one with a check and custom ones with a suffix,
 * and lets the user apply, delete, add or edit them. Refresh runs on Bind and again whenever
 * Modes.Changed fires. Add and Edit fill a shared editor panel through OpenEditor, which records
 * the mode's id in _editingId. Save_Click builds a ModeEffect from the editor controls, upserts a
 * non-builtin mode under that id, then hides the panel.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Страница «Режимы»: применить режим, добавить, изменить и удалить свои режимы.</summary>
public partial class ModesView : UserControl
{
    public sealed record ModeRow(DictationMode Mode, string Title);

    private AppController? _controller;
    private string? _editingId;

    public ModesView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        // Refresh runs through Dispatcher.Invoke, so it touches ModesList on the UI thread
        // whichever thread raises Changed.
        controller.Modes.Changed += () => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        if (_controller is null) return;
        var modes = _controller.Modes;
        ModesList.ItemsSource = modes.Modes
            .Select(mode => new ModeRow(mode, (mode.Id == modes.ActiveId ? "✓ " : "") + mode.Name + (mode.Builtin ? "" : " · свой")))
            .ToList();
    }

    private DictationMode? Selected => (ModesList.SelectedItem as ModeRow)?.Mode;

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || Selected is not { } mode) return;
        // A false result is the refusal during recording; success clears any earlier notice.
        NoticeText.Text = await _controller.ApplyModeAsync(mode) ? string.Empty : "Режим не применён во время записи";
    }

    /// <summary>
    /// A new mode gets "custom-" plus the first 8 hex digits of a GUID and starts from the first
    /// preset's effect; nothing is stored until Save.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e) =>
        OpenEditor(new DictationMode("custom-" + Guid.NewGuid().ToString("N")[..8], "Новый режим", "",
            DictationMode.Presets[0].Effect, false));

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } mode) return;
        if (mode.Builtin)
        {
            NoticeText.Text = "Встроенные режимы не меняются — добавьте свой";
            return;
        }
        OpenEditor(mode);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || Selected is not { } mode) return;
        // Delete answers false for a built-in mode; success clears the notice.
        NoticeText.Text = _controller.Modes.Delete(mode.Id) ? string.Empty : "Встроенный режим нельзя удалить";
    }

    private void OpenEditor(DictationMode mode)
    {
        _editingId = mode.Id;
        NameBox.Text = mode.Name;
        DescriptionBox.Text = mode.Description;
        // Only "en" selects index 1; every other language shows as index 0, which Save stores as
        // "ru".
        LanguageCombo.SelectedIndex = mode.Effect.Language == "en" ? 1 : 0;
        AccuracyCheck.IsChecked = mode.Effect.DecodeMode == "accuracy";
        PolishCheck.IsChecked = mode.Effect.AiPolish;
        PasteCheck.IsChecked = mode.Effect.Paste;
        KeepCheck.IsChecked = mode.Effect.KeepRecordings;
        MaxSecondsBox.Text = mode.Effect.MaxRecordSeconds.ToString(CultureInfo.InvariantCulture);
        EditorPanel.Visibility = Visibility.Visible;
        NoticeText.Text = string.Empty;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || _editingId is null) return;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            NoticeText.Text = "Укажите название режима";
            return;
        }
        // If parsing fails, seconds stays 0, and negatives are clamped to 0 below: "abc" gives 0,
        // "-5" gives 0, "12.5" gives 12.5. With the invariant culture and NumberStyles.Float,
        // "12,5" fails and gives 0.
        double.TryParse(MaxSecondsBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
        var effect = new ModeEffect(
            LanguageCombo.SelectedIndex == 1 ? "en" : "ru",
            AccuracyCheck.IsChecked == true ? "accuracy" : "speed",
            PolishCheck.IsChecked == true,
            PasteCheck.IsChecked == true,
            KeepCheck.IsChecked == true,
            Math.Max(0, seconds));
        // Saving under _editingId keeps an edited mode's id, and the false flag keeps every saved
        // mode custom.
        _controller.Modes.Upsert(new DictationMode(_editingId, NameBox.Text.Trim(), DescriptionBox.Text.Trim(), effect, false));
        // With _editingId cleared, a further Save does nothing until OpenEditor runs again.
        _editingId = null;
        EditorPanel.Visibility = Visibility.Collapsed;
    }
}
