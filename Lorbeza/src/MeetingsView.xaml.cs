/*
 * Runs one live-caption meeting session at a time from this page. StartAsync reads the combo boxes
 * and check boxes into MeetingOptions, creates a MeetingSession, wires its caption, status and
 * level events back to the UI, and StopAsync disposes it. A non-null _session marks a running
 * session, and the Start and Stop buttons mirror that. Bind must be called first; until then
 * starting does nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Lorbeza.App;

/// <summary>Страница «Встречи»: живые субтитры с микрофона, системного звука или WAV-файла, с переводом.</summary>
public partial class MeetingsView : UserControl
{
    /// <summary>
    /// Bound to CaptionsList in the constructor and cleared at each start, so only the current
    /// session's captions show.
    /// </summary>
    private readonly ObservableCollection<MeetingCaption> _captions = new();
    private AppController? _controller;
    private MeetingSession? _session;

    public MeetingsView()
    {
        InitializeComponent();
        CaptionsList.ItemsSource = _captions;
    }

    public void Bind(AppController controller) => _controller = controller;

    /// <summary>Starts a simulated meeting from a WAV file.</summary>
    public void StartDemo(string path)
    {
        // Index 2 is the entry Browse_Click also selects after a file is picked; StartAsync casts
        // the index straight to MeetingSourceKind.
        SourceCombo.SelectedIndex = 2;
        FileBox.Text = path;
        // Not awaited: StartAsync catches start failures itself and reports them in StatusText.
        _ = StartAsync();
    }

    public void Stop() => _ = StopAsync();

    private async Task StartAsync()
    {
        // Without Bind there is no controller, and a start while a session exists is ignored.
        if (_controller is null || _session is not null) return;
        // Meetings are part of the core, which the licence opens.
        if (!LicenseGate.AllowsCore(_controller.Licenses.Current))
        {
            StatusText.Text = "Нужна активная лицензия";
            return;
        }
        var config = _controller.Config;
        var options = new MeetingOptions(
            (MeetingSourceKind)SourceCombo.SelectedIndex,
            FileBox.Text.Trim().Trim('"'),
            LanguageCombo.SelectedIndex == 1 ? "en" : "ru",
            FromCombo.SelectedIndex == 1 ? "en" : "ru",
            ToCombo.SelectedIndex == 1 ? "en" : "ru",
            TranslateCheck.IsChecked == true,
            config.TranslationUrl,
            config.TranslationModel,
            SideCombo.SelectedIndex == 1 ? MeetingSpeakerSide.Local : MeetingSpeakerSide.Remote,
            SpeakCheck.IsChecked == true);
        _captions.Clear();
        var session = new MeetingSession();
        // Each session event is posted to the UI thread with BeginInvoke, so the session never
        // waits on the UI.
        session.CaptionAdded += caption => Dispatcher.BeginInvoke(() => _captions.Add(caption));
        session.StatusChanged += status => Dispatcher.BeginInvoke(() => StatusText.Text = status);
        session.LevelChanged += level => Dispatcher.BeginInvoke(() => LevelBar.Value = level);
        // Set before awaiting the start, so a repeated click during startup is refused by the
        // check above and Stop can dispose a session that is still starting.
        _session = session;
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        AppSounds.Play(UiSound.MeetingStart);
        try
        {
            await session.StartAsync(options, config);
        }
        catch (Exception error)
        {
            // The error text is written after StopAsync, which leaves StatusText alone, so the
            // message stays visible.
            await StopAsync();
            StatusText.Text = error.Message;
        }
    }

    private async Task StopAsync()
    {
        // _session is cleared before the await, so a second Stop finds nothing to dispose.
        var session = _session;
        _session = null;
        if (session is not null) await session.DisposeAsync();
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "WAV PCM16|*.wav" };
        if (dialog.ShowDialog() != true) return;
        FileBox.Text = dialog.FileName;
        SourceCombo.SelectedIndex = 2;
    }

    private void Start_Click(object sender, RoutedEventArgs e) => _ = StartAsync();

    private void Stop_Click(object sender, RoutedEventArgs e) => Stop();
}
