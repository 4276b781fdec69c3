/*
 * Starts the app as a single instance, builds the controller, recording overlay, main window and
 * tray, and wires their events together. Launch arguments and arguments forwarded from later
 * launches are scanned for an activation link, a /page: target and a /meetingdemo: file. The core
 * is initialized only while LicenseGate accepts the current license. A 15-minute timer revalidates
 * a usable license, and every license change either initializes the core or disposes the
 * controller. Session state changes go through OverlayLayoutPolicy, which decides the overlay
 * surface and whether the main window is hidden or restored.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using Lorbeza.Core;

namespace Lorbeza.App;

public partial class App : Application
{
    /// <summary>
    /// One client serves both activation and revalidation, and the 8-second timeout caps each
    /// license request.
    /// </summary>
    private static readonly HttpClient ActivationHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    internal static string LogPath => Path.Combine(AppConfig.DataDirectory, "lorbeza-app.log");

    /// <summary>
    /// Only IO and access errors are swallowed, so a locked or read-only log file does not break
    /// the caller. Each line gets a millisecond timestamp.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private AppController? _controller;
    private SingleInstance? _singleInstance;
    private TrayIconService? _tray;
    private MainWindow? _main;
    private RecordingOverlay? _overlay;
    private string? _lastState;
    /// <summary>
    /// Holds the surface last sent to the overlay. It starts at the enum's default value and is
    /// compared with each policy decision so SetSurface is only called on change.
    /// </summary>
    private OverlaySurface _surface;
    /// <summary>
    /// Set when the Recording surface begins, and read later to decide whether the main window
    /// should come back.
    /// </summary>
    private bool _mainWasVisible;
    /// <summary>
    /// Caches the initialization so repeated license events share one InitializeAsync. It is
    /// cleared when the license stops being usable.
    /// </summary>
    private Task? _initializationTask;
    private System.Windows.Threading.DispatcherTimer? _licenseWatchdog;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // UI-thread exceptions are logged and marked handled, so they do not end the process.
        // AppDomain exceptions can only be logged.
        DispatcherUnhandledException += (_, args) =>
        {
            Log($"DispatcherUnhandledException: {args.Exception}");
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log($"UnhandledException: {args.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log($"UnobservedTaskException: {args.Exception}");
            args.SetObserved();
        };
        Log("=== Lorbeza.App startup ===");
        _singleInstance = new SingleInstance(e.Args);
        // A later instance shuts down right away; its arguments reach the first instance through
        // ArgsReceived.
        if (!_singleInstance.IsFirstInstance)
        {
            Shutdown();
            return;
        }
        // BeginInvoke queues the handler on the UI thread, where windows may be touched.
        _singleInstance.ArgsReceived += forwarded => Dispatcher.BeginInvoke(() =>
        {
            // Второй запуск мог прийти из браузера со lorbeza://activate/KEY.
            // Проверяем это в первую очередь, иначе однократная ссылка
            // сгорит без активации.
            string? forwardedActivation = FindActivationArg(forwarded);
            if (forwardedActivation is not null)
            {
                _ = ActivateFromDeepLinkAsync(forwardedActivation);
                return;
            }

            ShowMainWindow();
            // The target is the text after the prefix, so "/page:history" navigates to "history".
            var page = forwarded.FirstOrDefault(arg => arg.StartsWith("/page:", StringComparison.OrdinalIgnoreCase));
            if (page is not null) _main!.NavigateTo(page["/page:".Length..], record: false);
            var demo = forwarded.FirstOrDefault(arg => arg.StartsWith("/meetingdemo:", StringComparison.OrdinalIgnoreCase));
            // The quotes around the path are trimmed, so /meetingdemo:"C:\a.ogg" becomes C:\a.ogg.
            // A missing file still navigates to meetings but starts nothing.
            if (demo is not null && LicenseGate.AllowsCore(_controller!.Licenses.Current))
            {
                var path = demo["/meetingdemo:".Length..].Trim('"');
                Log("meeting demo forwarded");
                _main!.NavigateTo("meetings", record: false);
                if (File.Exists(path)) _main!.StartMeetingDemo(path);
            }
        });

        ProtocolRegistration.EnsureRegistered();
        _controller = new AppController(AppConfig.Resolve());
        // These subscriptions exist before the overlay and window do. The lambdas use
        // null-conditional calls, so events that arrive early are dropped.
        _controller.StateChanged += OnSessionStateChanged;
        _controller.LevelChanged += OnLevelChanged;
        _controller.TextReady += text => _overlay?.SetText(text);
        _controller.ConfigChanged += () => _main?.RefreshConfig();

        Log("controller created");

        _overlay = new RecordingOverlay();
        _overlay.RecordRequested += () => _controller?.StartRecording();
        _overlay.ModeRequested += () => _main?.NavigateTo("modes", record: true);
        _overlay.StopRequested += () => _controller?.StopRecording();
        _overlay.CancelRequested += () => _controller?.CancelRecording();
        _overlay.SetHints(_controller.Config.Hotkey, _controller.Config.CancelHotkey);

        _main = new MainWindow(_controller);
        Log("main window created");

        _tray = new TrayIconService(
            _controller,
            onOpenMainWindow: ShowMainWindow,
            onOpenHistory: ShowHistory,
            onOpenSettings: ShowSettings,
            onOpenDiagnostics: ShowDiagnostics,
            onExit: ExitAsync);
        // Sets the tray's state before any StateChanged has fired.
        _tray.SetState(_controller.State, SessionStatePresentation.For(_controller.State).Label);
        // Добавляем после создания обоих объектов, чтобы лицензионное событие не
        // обращалось к ещё не построенному окну.
        _controller.Licenses.Changed += OnLicenseChanged;
        Log("tray created");

        ShowMainWindow();

        // Запуск по ссылке с сайта: приложение получает lorbeza://activate/KEY.
        // Активируем до проверки — иначе лицензионный шлюз уже увидел бы «нет лицензии».
        var launchActivation = FindActivationArg(e.Args);
        // The activation task is not awaited, so it runs alongside the license check below.
        if (launchActivation is not null) _ = ActivateFromDeepLinkAsync(launchActivation);

        var launchPage = e.Args.FirstOrDefault(arg => arg.StartsWith("/page:", StringComparison.OrdinalIgnoreCase));
        if (launchPage is not null) _main!.NavigateTo(launchPage["/page:".Length..], record: false);

        // CI / проверка фич: запустить пробную встречу сразу при старте приложения.
        //   Lorbeza.exe /meetingdemo:"C:\path\meeting.ogg"
        var demo = e.Args.FirstOrDefault(a => a.StartsWith("/meetingdemo:", StringComparison.OrdinalIgnoreCase));
        if (demo is not null && LicenseGate.AllowsCore(_controller!.Licenses.Current))
        {
            var path = demo["/meetingdemo:".Length..].Trim('"');
            _main!.NavigateTo("meetings", record: false);
            // The demo start is queued on the window's dispatcher, so it runs after the current
            // startup work yields.
            if (File.Exists(path)) _main!.Dispatcher.BeginInvoke(() => _main!.StartMeetingDemo(path));
        }
        Log("window shown, checking license…");
        // The watchdog starts only after the first license check completes.
        await InitializeCoreIfLicensedAsync();
        StartLicenseWatchdog();
    }

    /// <summary>
    /// Ищет среди аргументов ссылку активации либо значение, идущее после
    /// --activate или /activate.
    /// </summary>
    private static string? FindActivationArg(IReadOnlyList<string> args)
    {
        // The first argument that parses as an activation link wins. Otherwise the value after a
        // trimmed, case-insensitive --activate or /activate is returned, and a flag in the last
        // position yields null. For ["--activate","ABC"] this returns "ABC", which must still pass
        // TryParseActivation in ActivateFromDeepLinkAsync or it is logged as unrecognized.
        for (int i = 0; i < args.Count; i++)
        {
            var candidate = args[i];
            if (DeepLink.TryParseActivation(candidate, out _)) return candidate;
            if (!candidate.Trim().Equals("--activate", StringComparison.OrdinalIgnoreCase)
                && !candidate.Trim().Equals("/activate", StringComparison.OrdinalIgnoreCase))
                continue;
            return i + 1 < args.Count ? args[i + 1] : null;
        }
        return null;
    }

    private async Task ActivateFromDeepLinkAsync(string argument)
    {
        // Shows the license page and focuses the window before the network call. Failures are
        // logged and not rethrown, because both callers discard the task.
        if (!DeepLink.TryParseActivation(argument, out var key)) { Log("deep link: аргумент не распознан"); return; }
        Log("deep link: ключ получен");
        var controller = _controller;
        var main = _main;
        if (controller is null || main is null) return;
        try
        {
            main.NavigateTo("license", record: false);
            main.ShowAndFocus();
            var result = await controller.Licenses
                .ActivateAsync(key, controller.Config.LicenseEndpoint, ActivationHttp)
                .ConfigureAwait(true);
            Log($"deep link: активация завершена, статус {result.Status}");
        }
        catch (Exception exception)
        {
            Log($"deep link: активация упала: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private void StartLicenseWatchdog()
    {
        // DispatcherTimer ticks on the UI thread, so the revalidation continues there.
        _licenseWatchdog = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _licenseWatchdog.Tick += async (_, _) => await RevalidateLicenseAsync();
        _licenseWatchdog.Start();
    }

    /// <summary>Периодическая перепроверка: отзыв лицензии виден без перезапуска приложения.</summary>
    private async Task RevalidateLicenseAsync()
    {
        // Skips the network call when there is no license or it is not usable.
        if (_controller is null || !(_controller.Licenses.Current?.Usable ?? false)) return;
        await _controller.Licenses.RevalidateAsync(_controller.Config.LicenseEndpoint, ActivationHttp).ConfigureAwait(true);
    }

    private async void OnLicenseChanged()
    {
        if (_controller is null) return;
        // A usable license reuses the cached initialization. Otherwise the cache is cleared so a
        // later reactivation initializes again, the controller is disposed and the license page is
        // shown.
        if (_controller.Licenses.Current?.Usable == true)
        {
            await InitializeCoreIfLicensedAsync().ConfigureAwait(true);
            return;
        }
        Log("license disabled: transcription stopped");
        _initializationTask = null;
        await _controller.DisposeAsync();
        _main?.NavigateTo("license", record: false);
    }

    /// <summary>
    /// Core открывается только после принятия локальной лицензионной записи.
    /// Без неё транскрибация и модели остаются заблокированы.
    /// </summary>
    private Task InitializeCoreIfLicensedAsync()
    {
        if (_controller is null) return Task.CompletedTask;
        if (!LicenseGate.AllowsCore(_controller.Licenses.Current))
        {
            Log("license required: transcription and models remain locked");
            _main?.NavigateTo("license", record: false);
            return Task.CompletedTask;
        }
        // ??= lets startup and license-change callers share one initialization task.
        return _initializationTask ??= InitializeCoreAsync();
    }

    private async Task InitializeCoreAsync()
    {
        if (_controller is null) return;
        Log("license accepted, initializing…");
        await _controller.InitializeAsync();
        Log("initialized, state=" + _controller.State);
        _main?.NavigateTo("home", record: false);
    }

    private void OnSessionStateChanged(string state)
    {
        // The policy gets the previous state, the new state and the remembered visibility of the
        // main window.
        var decision = OverlayLayoutPolicy.Evaluate(_lastState, state, _mainWasVisible);
        // Visibility is captured only on the transition into Recording, not on every
        // recording-state event.
        if (decision.Surface == OverlaySurface.Recording && _surface != OverlaySurface.Recording
            && _main is not null)
        {
            // Текущий IsVisible: если пользователь уже скрыл окно до старта
            // записи, после остановки не нужно самостоятельно его возвращать.
            _mainWasVisible = _main.IsVisible;
        }
        _lastState = state;

        if (decision.Surface != _surface)
        {
            _surface = decision.Surface;
            _overlay?.SetSurface(_surface);
        }

        // Скрываем главное окно, когда этого требует политика оверлея.
        if (decision.HideMainWindow) _main?.Hide();

        // По завершении показываем его тем же best-effort способом, больше ничего
        // не оживляя силой.
        if (decision.RestoreMainWindow && _mainWasVisible && _main is not null)
            RestoreWithoutActivation(_main);

        // The tray and main window are notified last, after the overlay and window changes.
        _tray?.SetState(state, SessionStatePresentation.For(state).Label);
        _main?.NotifyStateChanged(state);
    }

    /// <summary>
    /// Если окно было свёрнуто, убираем минимизацию БЕЗ Activate(), а затем
    /// возвращаем его состояние. Если WPF всё же перевёл окно в foreground —
    /// это поведение Windows, которое приложение не имеет права обходить силой.
    /// </summary>
    private static void RestoreWithoutActivation(System.Windows.Window window)
    {
        // A minimized window is shown in Normal state and then set back to Minimized, so it keeps
        // its minimized state. ShowActivated is restored afterwards, so later Show calls behave as
        // before.
        var previousShowActivated = window.ShowActivated;
        window.ShowActivated = false;
        var wasMinimized = window.WindowState == System.Windows.WindowState.Minimized;
        if (wasMinimized) window.WindowState = System.Windows.WindowState.Normal;
        window.Show();
        if (wasMinimized) window.WindowState = System.Windows.WindowState.Minimized;
        window.ShowActivated = previousShowActivated;
    }

    private void OnLevelChanged(double rms, double peak)
    {
        // The main window gets both rms and peak; the overlay only gets peak.
        _main?.NotifyLevelChanged(rms, peak);
        _overlay?.SetLevel(peak);
    }

    private void ShowMainWindow() => _main?.ShowAndFocus();
    /// <summary>
    /// Tray actions pass record: true, while startup, deep-link, forwarded and license-driven
    /// navigation pass false.
    /// </summary>
    private void ShowHistory() => _main?.NavigateTo("history", record: true);
    private void ShowSettings() => _main?.NavigateTo("settings", record: true);
    private void ShowDiagnostics() => _main?.NavigateTo("diagnostics", record: true);

    private async Task ExitAsync()
    {
        // The watchdog stops first so no revalidation runs during teardown. Then the main window's
        // services stop, the controller and tray are disposed, and the app shuts down.
        _licenseWatchdog?.Stop();
        _main?.ShutdownServices();
        if (_controller is not null) await _controller.DisposeAsync();
        _tray?.Dispose();
        Shutdown();
    }
}
