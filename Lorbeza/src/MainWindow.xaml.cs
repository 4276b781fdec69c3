/*
 * Hosts every page of the app in one content area and switches between them by string key. The
 * constructor builds the page map, binds each page to the same controller and links the models
 * page to the settings page. It then shows home without raising the window. NavigateTo swaps the
 * content, refreshes the page and can bring the window forward. The other public methods pass
 * controller notifications to the pages that show them. Closing only hides the window until
 * ShutdownServices marks the app as exiting.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Lorbeza.App;

/// <summary>Главное окно: боковое меню и страницы приложения.</summary>
public partial class MainWindow : Window
{
    private readonly HomeView _home = new();
    private readonly DictationView _dictation = new();
    private readonly HistoryView _history = new();
    private readonly DictionaryView _dictionary = new();
    private readonly SettingsView _settings = new();
    private readonly SoundView _sound = new();
    private readonly DiagnosticsView _diagnostics = new();
    private readonly LicenseView _license = new();
    private readonly ModesView _modes = new();
    private readonly MeetingsView _meetings = new();
    private readonly ModelsView _models = new();
    /// <summary>
    /// Keys are the page names used by menu buttons' Tag, home-page links and NavigateTo callers.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages;
    /// <summary>
    /// Lets RefreshConfig redraw whichever page is on screen.
    /// </summary>
    private string _current = "home";
    private bool _exiting;

    public MainWindow(AppController controller)
    {
        InitializeComponent();
        _pages = new Dictionary<string, FrameworkElement>
        {
            ["home"] = _home,
            ["dictation"] = _dictation,
            ["history"] = _history,
            ["dictionary"] = _dictionary,
            ["settings"] = _settings,
            ["sound"] = _sound,
            ["diagnostics"] = _diagnostics,
            ["license"] = _license,
            ["modes"] = _modes,
            ["meetings"] = _meetings,
            ["models"] = _models,
        };
        // Home-page links navigate with record set, which also shows and activates the window.
        _home.Bind(controller, page => NavigateTo(page, record: true));
        _dictation.Bind(controller);
        _history.Bind(controller);
        _dictionary.Bind(controller);
        _settings.Bind(controller);
        _sound.Bind(controller);
        _diagnostics.Bind(controller);
        _license.Bind(controller);
        _modes.Bind(controller);
        _meetings.Bind(controller);
        _models.Bind(controller);
        // A change on the models page makes the settings page reload, so settings reflect it.
        _models.Changed += _settings.Reload;
        NavigateTo("home", record: false);
    }

    /// <param name="record">
    /// True when a user asked for the page (menu, tray, overlay): the window comes to the front.
    /// Start-up and links switch the page quietly.
    /// </param>
    public void NavigateTo(string page, bool record)
    {
        // An unknown page name is ignored, and the current page stays.
        if (!_pages.TryGetValue(page, out var view)) return;
        _current = page;
        PageHost.Content = view;
        RefreshPage(page);
        if (record) ShowAndFocus();
    }

    public void ShowAndFocus()
    {
        Show();
        // Show alone leaves a minimized window minimized; restoring it first lets Activate bring
        // it up.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void StartMeetingDemo(string path) => _meetings.StartDemo(path);

    public void RefreshConfig() => RefreshPage(_current);

    public void NotifyStateChanged(string state)
    {
        _dictation.ApplyState(state);
        _diagnostics.NotifyStateChanged(state);
    }

    public void NotifyLevelChanged(double rms, double peak) => _dictation.ApplyLevel(rms, peak);

    /// <summary>Stops the meeting in progress before the application exits.</summary>
    public void ShutdownServices()
    {
        _exiting = true;
        _meetings.Stop();
    }

    private void RefreshPage(string page)
    {
        // Dictation and meetings have no case here; they change only through their own calls, such
        // as ApplyState and StartDemo.
        switch (page)
        {
            case "home": _home.Refresh(); break;
            case "history": _history.Refresh(); break;
            case "dictionary": _dictionary.Refresh(); break;
            case "settings": _settings.Reload(); break;
            case "sound": _sound.Refresh(); break;
            case "diagnostics": _diagnostics.Refresh(); break;
            case "license": _license.Refresh(); break;
            case "modes": _modes.Refresh(); break;
            case "models": _models.Refresh(); break;
        }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string navigate; the Tag must be one of the page keys.
        if (sender is Button { Tag: string page }) NavigateTo(page, record: true);
    }

    /// <summary>The tray keeps the application running: closing only hides the window.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Before ShutdownServices the close is cancelled and the window only hidden; afterwards
        // the window closes normally.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
