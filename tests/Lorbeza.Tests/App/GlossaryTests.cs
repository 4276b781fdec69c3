/*
 * Tests GlossaryStore persistence, replacement and hotword output, and GlossarySyncService against
 * a CloudStub glossary endpoint. Each test instance points XDG_DATA_HOME at a fresh temp
 * directory, so AppConfig.DataDirectory, which holds glossary.json, vocab.json and the sync state,
 * starts empty. PutAsOtherDevice and ServerCopy call the stub's HTTP API directly with the same
 * bearer key, acting as a second client, so server versions can advance independently of the
 * service. GlossaryStore is static. The sync tests rely on local saves setting the service's Dirty
 * flag and on the store's Changed event.
 */
using System.Net.Http.Json;
using Lorbeza.App;
using Lorbeza.Core;
using Lorbeza.Stubs;

namespace Lorbeza.Tests.App;

public class GlossaryTests
{
    /// <summary>
    /// Bearer key sent both by the service and by the helper requests. The stub answers requests
    /// made with it.
    /// </summary>
    private const string Key = "ZVK-AB12-CD34-EF56";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data directory.
    /// </summary>
    public GlossaryTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.TempDirectory("lorbeza-data-"));

    [Fact]
    public void StoreSeedsFromTheBundledGlossarySavesAppliesAndWritesHotwords()
    {
        // With no glossary.json present, Load seeds the entries from the bundled glossary and
        // writes the file.
        GlossaryStore.Load();
        Assert.Contains(new GlossaryEntry("джира", "Jira"), GlossaryStore.Entries);
        Assert.True(File.Exists(Path.Combine(AppConfig.DataDirectory, "glossary.json")));

        // The entry with an empty source phrase is dropped, so only one entry survives the save
        // and reload.
        GlossaryStore.Save([new GlossaryEntry("гит хаб", "GitHub"), new GlossaryEntry("", "x")]);
        GlossaryStore.Load();
        Assert.Equal(new[] { new GlossaryEntry("гит хаб", "GitHub") }, GlossaryStore.Entries);
        // Apply returns the rewritten text and reports the number of replacements through the out
        // parameter.
        Assert.Equal("открой GitHub", GlossaryStore.Apply("открой гит хаб", out var replaced));
        Assert.Equal(1, replaced);

        // vocab.json mixes a padded string, a number and a lowercase copy of a glossary target.
        // The expected hotwords file holds just "GitHub" and "Kubernetes".
        File.WriteAllText(Path.Combine(AppConfig.DataDirectory, "vocab.json"), "[\" Kubernetes \", 3, \"github\"]");
        var hotwords = GlossaryStore.BuildHotwordsFile("model-a");
        Assert.Equal(new[] { "GitHub", "Kubernetes" }, File.ReadAllLines(hotwords!));

        // With an empty glossary and no vocab.json there is nothing to write, so no hotwords path
        // is returned.
        GlossaryStore.Save([]);
        File.Delete(Path.Combine(AppConfig.DataDirectory, "vocab.json"));
        Assert.Null(GlossaryStore.BuildHotwordsFile("model-a"));
    }

    /// <summary>
    /// Writes a one-entry glossary on top of the given base_version, as another client would, and
    /// fails the test on a non-success reply.
    /// </summary>
    private static async Task PutAsOtherDevice(CloudStub cloud, int baseVersion, string from, string to)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Key);
        var response = await http.PutAsJsonAsync(cloud.Url + "/api/glossary", new { base_version = baseVersion, entries = new[] { new { from, to } } });
        response.EnsureSuccessStatusCode();
    }

    private static async Task<string> ServerCopy(CloudStub cloud)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Key);
        return await http.GetStringAsync(cloud.Url + "/api/glossary");
    }

    [Fact]
    public async Task SyncAdoptsTheServerPushesEditsAndStopsAtAConflict()
    {
        using var cloud = new CloudStub();
        GlossaryStore.Load();
        // Base version 0 on the empty server creates version 1.
        await PutAsOtherDevice(cloud, 0, "кубер", "Kubernetes");
        await using var sync = new GlossarySyncService(() => Key, new Uri(cloud.Url + "/api/glossary"), stateDirectory: AppConfig.DataDirectory);

        // The first sync replaces the local entries with the server copy and leaves nothing dirty.
        await sync.SyncOnceAsync();
        Assert.Equal((GlossarySyncState.Ready, 1, false), (sync.State, sync.Version, sync.Dirty));
        Assert.Equal(new[] { new GlossaryEntry("кубер", "Kubernetes") }, GlossaryStore.Entries);

        // A local save marks the service dirty. The next sync pushes it, and the server moves to
        // version 2.
        GlossaryStore.Save([.. GlossaryStore.Entries, new GlossaryEntry("джира", "Jira")]);
        Assert.True(sync.Dirty);
        await sync.SyncOnceAsync();
        Assert.Equal((GlossarySyncState.Ready, 2, false), (sync.State, sync.Version, sync.Dirty));
        Assert.Contains("Jira", await ServerCopy(cloud));

        // Another client moves the server to version 3 while a local edit is unsynced. The sync
        // reports Conflict, keeps the local edit dirty and leaves the server copy unchanged.
        await PutAsOtherDevice(cloud, 2, "докер", "Docker");
        GlossaryStore.Save([new GlossaryEntry("пайтон", "Python")]);
        await sync.SyncOnceAsync();
        Assert.Equal(GlossarySyncState.Conflict, sync.State);
        Assert.NotNull(sync.LastError);
        Assert.True(sync.Dirty);
        Assert.Equal(new[] { new GlossaryEntry("пайтон", "Python") }, GlossaryStore.Entries);
        var server = await ServerCopy(cloud);
        Assert.Contains("\"version\":3", server);
        Assert.Contains("Docker", server);
        Assert.DoesNotContain("Python", server);
    }

    /// <summary>Runs a step once the cloud's reply is in, before the service reads it.</summary>
    private sealed class AfterReply(Func<HttpRequestMessage, HttpResponseMessage, Task> step) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            await step(request, response);
            return response;
        }
    }

    [Fact]
    public async Task SyncKeepsEditsMadeWhileItRunsAndTakesAReplyWithoutAnUpdateTime()
    {
        using var cloud = new CloudStub();
        GlossaryStore.Save([]);
        await PutAsOtherDevice(cloud, 0, "кубер", "Kubernetes");
        bool editDuringPush = false;
        // Every reply has its updated_at replaced by null to cover replies without an update time.
        // When editDuringPush is set, one local edit is saved after the PUT reply arrives but
        // before the service reads it.
        using var http = new HttpClient(new AfterReply(async (request, response) =>
        {
            var json = await response.Content.ReadAsStringAsync();
            response.Content = new StringContent(System.Text.RegularExpressions.Regex.Replace(json, "\"updated_at\":\"[^\"]*\"", "\"updated_at\":null"));
            if (editDuringPush && request.Method == HttpMethod.Put)
            {
                editDuringPush = false;
                GlossaryStore.Save([.. GlossaryStore.Entries, new GlossaryEntry("джира", "Jira")]);
            }
        }));
        // This constructor takes the HttpClient and state directory positionally.
        await using var sync = new GlossarySyncService(() => Key, new Uri(cloud.Url + "/api/glossary"), http, AppConfig.DataDirectory);

        // While the server copy is written, the user saves an edit on another thread.
        int changes = 0;
        // Changed handler that acts only on the first change, saving another edit from a separate
        // thread and waiting for it. The counter stops the nested save's own Changed from
        // repeating this.
        void EditElsewhere()
        {
            if (Interlocked.Increment(ref changes) != 1) return;
            var user = new Thread(() => GlossaryStore.Save([.. GlossaryStore.Entries, new GlossaryEntry("гит хаб", "GitHub")]));
            user.Start();
            user.Join();
        }
        GlossaryStore.Changed += EditElsewhere;
        try { await sync.SyncOnceAsync(); }
        finally { GlossaryStore.Changed -= EditElsewhere; }
        // Version 1 is adopted, but the GitHub edit saved during that write is kept on top of the
        // server entries and stays dirty.
        Assert.Equal((GlossarySyncState.Ready, 1, true), (sync.State, sync.Version, sync.Dirty));
        Assert.Equal(new[] { new GlossaryEntry("кубер", "Kubernetes"), new GlossaryEntry("гит хаб", "GitHub") }, GlossaryStore.Entries);

        // An edit made after the push was sent stays dirty and goes with the next sync.
        editDuringPush = true;
        // This sync pushes the GitHub edit as version 2. The Jira edit saved after the PUT reply
        // keeps the service dirty, so the following sync pushes version 3.
        await sync.SyncOnceAsync();
        Assert.Equal((GlossarySyncState.Ready, 2, true), (sync.State, sync.Version, sync.Dirty));
        await sync.SyncOnceAsync();
        Assert.Equal((GlossarySyncState.Ready, 3, false), (sync.State, sync.Version, sync.Dirty));
        Assert.Contains("Jira", await ServerCopy(cloud));
    }

    [Fact]
    public async Task SyncWithoutKeyOrServerIsOffline()
    {
        using var cloud = new CloudStub();
        // With no key the sync ends Offline and sends no request.
        await using (var noKey = new GlossarySyncService(() => null, new Uri(cloud.Url + "/api/glossary"), stateDirectory: AppConfig.DataDirectory))
        {
            await noKey.SyncOnceAsync();
            Assert.Equal(GlossarySyncState.Offline, noKey.State);
        }
        // Loopback port 9, where the test expects nothing to answer. The sync ends Offline with
        // LastError set.
        await using var noServer = new GlossarySyncService(() => Key, new Uri("http://127.0.0.1:9/api/glossary"), stateDirectory: AppConfig.DataDirectory);
        await noServer.SyncOnceAsync();
        Assert.Equal(GlossarySyncState.Offline, noServer.State);
        Assert.NotNull(noServer.LastError);
        // Neither service reached the stub.
        Assert.Empty(cloud.Requests);
    }
}
