/*
 * Tests LicenseManager activation, the on-disk license.json record, offline fallback, expiry on
 * load and deactivation against CloudStub's license endpoint, together with LicenseGate's decision
 * on whether core features are allowed. Each test instance sets its own XDG_DATA_HOME, so no
 * record exists at the start. Cache and CachedActive are internal helpers that write a hand-built
 * record with a chosen expiry, device and last server check.
 */
using System.Text.Json;
using Lorbeza.App;
using Lorbeza.Stubs;

namespace Lorbeza.Tests.App;

public class LicenceTests
{
    internal const string Key = "ZVK-AB12-CD34-EF56";
    /// <summary>
    /// Loopback port 9 address that the tests expect to receive no answer.
    /// </summary>
    internal const string Unreachable = "http://127.0.0.1:9/api/license";

    public LicenceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.TempDirectory("lorbeza-data-"));

    private static string LicensePath => Path.Combine(AppConfig.DataDirectory, "license.json");

    internal static void Cache(LicenseInfo info)
    {
        Directory.CreateDirectory(AppConfig.DataDirectory);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(info));
    }

    /// <summary>
    /// Active record issued 30 days ago and last confirmed by the server one day ago. Callers
    /// choose the expiry and the device.
    /// </summary>
    internal static LicenseInfo CachedActive(DateTime until, string deviceId) =>
        new(Key, LicenseStatus.Active, DateTime.Now.AddDays(-30), "cached")
        {
            UntilUtc = until,
            DeviceId = deviceId,
            LastServerCheckUtc = DateTime.UtcNow.AddDays(-1),
        };

    [Fact]
    public async Task MalformedKeyIsInvalidWithoutAskingTheServer()
    {
        using var cloud = new CloudStub();
        var licenses = new LicenseManager();
        // "ZVK-123" fails the key format check locally, so no request reaches the stub.
        var info = await licenses.ActivateAsync("ZVK-123", cloud.LicenseEndpoint, new HttpClient());
        Assert.Equal(LicenseStatus.Invalid, info.Status);
        Assert.Empty(cloud.Requests);
        Assert.False(LicenseGate.AllowsCore(licenses.Current));
    }

    [Fact]
    public async Task RefusedKeyIsSavedAndKeepsTheCoreClosed()
    {
        using var cloud = new CloudStub();
        var licenses = new LicenseManager();
        var changes = 0;
        licenses.Changed += () => changes++;

        // The spaced, lowercase key without dashes goes out in the normalised Key form. The stub
        // refuses it, yet Changed fires once and the record is saved, so a fresh manager reloads
        // the same key.
        var info = await licenses.ActivateAsync(" zvk ab12 cd34 ef56 ", cloud.LicenseEndpoint, new HttpClient());

        Assert.False(info.Usable);
        Assert.False(LicenseGate.AllowsCore(info));
        Assert.Equal(1, changes);
        Assert.StartsWith("POST /api/license/activate {\"key\":\"" + Key + "\"", Assert.Single(cloud.Requests));
        var reloaded = new LicenseManager();
        reloaded.Load();
        Assert.Equal(Key, reloaded.Current.Key);
        Assert.False(LicenseGate.AllowsCore(reloaded.Current));
        // A null licence never opens the core.
        Assert.False(LicenseGate.AllowsCore(null!));
    }

    [Fact]
    public async Task UnreachableServerGivesPendingUnlessACheckedRecordOfThisKeyAndDeviceIsCached()
    {
        // With no cached record, an unreachable server gives Pending.
        var pending = await new LicenseManager().ActivateAsync(Key, Unreachable, new HttpClient());
        Assert.Equal(LicenseStatus.Pending, pending.Status);
        Assert.False(pending.Usable);

        // Each of the next three cached records breaks one condition: expiry in the past, another
        // device, or no server check. Each still gives Pending. Only the record meeting all three
        // gives Offline.
        Cache(CachedActive(DateTime.UtcNow.AddDays(-1), DeviceIdentity.Current));
        Assert.Equal(LicenseStatus.Pending, (await new LicenseManager().ActivateAsync(Key, Unreachable, new HttpClient())).Status);
        Cache(CachedActive(DateTime.UtcNow.AddDays(30), "another-device"));
        Assert.Equal(LicenseStatus.Pending, (await new LicenseManager().ActivateAsync(Key, Unreachable, new HttpClient())).Status);
        Cache(CachedActive(DateTime.UtcNow.AddDays(30), DeviceIdentity.Current) with { LastServerCheckUtc = default });
        Assert.Equal(LicenseStatus.Pending, (await new LicenseManager().ActivateAsync(Key, Unreachable, new HttpClient())).Status);

        Cache(CachedActive(DateTime.UtcNow.AddDays(30), DeviceIdentity.Current));
        var offline = await new LicenseManager().ActivateAsync(Key, Unreachable, new HttpClient());
        Assert.Equal(LicenseStatus.Offline, offline.Status);
    }

    [Fact]
    public void LoadTurnsAnExpiredCachedRecordIntoExpired()
    {
        // The cached record expired yesterday. Load marks it Expired and writes that status back
        // to the file.
        Cache(CachedActive(DateTime.UtcNow.AddDays(-1), "device"));
        var licenses = new LicenseManager();
        licenses.Load();
        Assert.Equal(LicenseStatus.Expired, licenses.Current.Status);
        Assert.Equal(LicenseStatus.Expired, JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(LicensePath))!.Status);
    }

    [Fact]
    public async Task DeactivateForgetsTheRecordAndTellsTheServer()
    {
        using var cloud = new CloudStub();
        var licenses = new LicenseManager();
        await licenses.ActivateAsync(Key, cloud.LicenseEndpoint, new HttpClient());
        Assert.True(File.Exists(LicensePath));

        // The local record is removed at once, but the server call finishes later, so the test
        // waits for the second request.
        licenses.Deactivate(cloud.LicenseEndpoint, new HttpClient());

        Assert.Null(licenses.Current);
        Assert.False(File.Exists(LicensePath));
        await AppHarness.Until(() => cloud.Requests.Count == 2);
        Assert.StartsWith("POST /api/license/deactivate {\"key\":\"" + Key + "\",\"device_id\":\"" + DeviceIdentity.Current, cloud.Requests[1]);
    }

    [Fact]
    public async Task RevalidatingAnUnusableLicenceChangesNothing()
    {
        using var cloud = new CloudStub();
        var licenses = new LicenseManager();
        var refused = await licenses.ActivateAsync(Key, cloud.LicenseEndpoint, new HttpClient());

        // Revalidating the refused licence returns the same object without a request. With no
        // current licence it returns null.
        Assert.Same(refused, await licenses.RevalidateAsync(cloud.LicenseEndpoint, new HttpClient()));
        Assert.Single(cloud.Requests);
        Assert.Null(await new LicenseManager().RevalidateAsync(cloud.LicenseEndpoint, new HttpClient()));
    }
}
