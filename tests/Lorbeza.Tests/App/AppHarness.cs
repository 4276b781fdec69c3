using System.Reflection;
using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Service;

namespace Lorbeza.Tests.App;

/// <summary>
/// An AppController as the shell builds it, over a fresh data directory, the real worker with the
/// sherpa_onnx stand-in, and a stand-in microphone that says "one two three". Unless told
/// otherwise, the data directory holds a usable licence record, as after an accepted activation.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    public const string Spoken = "two three";

    public readonly List<string> States = new();
    public readonly List<string> Notices = new();
    public readonly TaskCompletionSource<string> Text = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AppHarness(Func<AppConfig, AppConfig>? configure = null, bool licensed = true)
    {
        // Without a context the session raises its events at once, as on a plain thread.
        SynchronizationContext.SetSynchronizationContext(null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.TempDirectory("lorbeza-data-"));
        if (licensed) LicenceTests.Cache(LicenceTests.CachedActive(DateTime.UtcNow.AddDays(30), DeviceIdentity.Current));
        Devices = TestEnvironment.TempDirectory("lorbeza-devices-");
        TestEnvironment.SpeechFile("one two three", Path.Combine(Devices, "Test Mic.wav"));
        Environment.SetEnvironmentVariable("LORBEZA_AUDIO_DEVICES", Devices);
        var config = new AppConfig(TestEnvironment.Python, TestEnvironment.MakeWhisperModel(),
            Path.Combine(AppContext.BaseDirectory, "Resources", "stt_worker.py"), "f8", "en", Paste: false,
            ModeHotkeys: new Dictionary<string, string>(), LicenseEndpoint: LicenceTests.Unreachable);
        Config = configure?.Invoke(config) ?? config;
        Controller = new AppController(Config);
        Controller.StateChanged += state => { lock (States) States.Add(state); };
        Controller.Notice += message => { lock (Notices) Notices.Add(message); };
        Controller.TextReady += text => Text.TrySetResult(text);
    }

    public string Devices { get; }
    public AppConfig Config { get; }
    public AppController Controller { get; }

    public static async Task<AppHarness> StartAsync(Func<AppConfig, AppConfig>? configure = null)
    {
        var harness = new AppHarness(configure);
        // The shell initializes only behind the licence gate.
        Assert.True(LicenseGate.AllowsCore(harness.Controller.Licenses.Current));
        await harness.Controller.InitializeAsync();
        Assert.Equal("idle", harness.Controller.State);
        return harness;
    }

    /// <summary>The dictation session behind the controller, whose key method the hook calls.</summary>
    public DictationSession Session
    {
        get
        {
            var driver = typeof(AppController).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Controller)!;
            return (DictationSession)typeof(DictationSessionDriver).GetField("_inner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(driver)!;
        }
    }

    public bool Key(int virtualKey, bool down, HotkeyModifiers modifiers = HotkeyModifiers.None) =>
        Session.HandleKey(virtualKey, modifiers, down);

    /// <summary>Long enough for the stand-in microphone to play all of its speech.</summary>
    public static Task Speak() => Task.Delay(2500);

    public async Task<string> TextAsync() => await Text.Task.WaitAsync(TimeSpan.FromSeconds(30));

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync() => await Controller.DisposeAsync();
}
