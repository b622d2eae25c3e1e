/*
 * Drives SetupSession end to end against two in-memory origins, one for the game and one for the
 * launcher. Together they serve signed current, install and launcher manifests, plus every blob
 * under its hash name. The tests cover the catalog's checks, a full run with its progress reports,
 * resuming with Range after a cancel, retrying transient 503s, and refusing foreign, claimed or
 * older folders. They also cover the helpers for disk space, install paths, preferences, result
 * checks and transfer figures. The static constructor points XDG_DATA_HOME at a temp folder before
 * any test runs.
 */
using System.Net;
using Drarivik.Setup;
using Drarivik.Update;
using Xunit;

namespace Program.Tests;

public class SetupTests
{
    /// <summary>
    /// G is the game origin that serves client manifests and blobs; L is the launcher origin.
    /// </summary>
    const string G = "https://game.example/", L = "https://launcher.example/";
    /// <summary>
    /// The trust pins the test key, the beta channel and both origins; tests derive variants from
    /// it with "with".
    /// </summary>
    static readonly SetupTrust Trust = new(Kit.Pem, ReleaseCodec.Beta, new Uri(G), new Uri(L));

    // The preference that a run remembers lands in a private folder, not the user's.
    static SetupTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Kit.TempDir());

    /// <summary>The current, install and launcher releases with every blob, on the two origins.</summary>
    static (Origin Origin, Release Current) Serve(long sequence = 1)
    {
        var origin = new Origin();
        string[] paths = ["Dreamer.exe", .. StartupDependencies.Paths];
        // The first path, Dreamer.exe, gets 1 MiB of content and each other path gets 100+i bytes,
        // each seeded by its index. Blob registers every file on G as it goes.
        var files = paths.Select((p, i) => Kit.Whole(p, Blob(origin, G, Kit.Bytes(i == 0 ? 1 << 20 : 100 + i, i)))).ToArray();
        var current = Kit.Client(sequence, files, runtime: paths);
        // beta.json is the current release and install.json is that same release naming every path
        // as an install file; both must agree for the catalog to accept them.
        origin.Files[G + "beta.json"] = Kit.Sign(current);
        origin.Files[G + "install.json"] = Kit.Sign(current with { InstallFiles = paths });
        origin.Files[L + "launcher.json"] = Kit.Sign(Kit.Launcher(sequence, Blob(origin, L, Kit.Bytes(4096, 99))));
        return (origin, current);
    }

    /// <summary>
    /// A blob's address is its origin plus the upper-case hex hash plus the blob suffix, matching
    /// what the session requests.
    /// </summary>
    static byte[] Blob(Origin origin, string at, byte[] content) { origin.Files[at + Kit.Hash(content) + ".drarivik0718"] = content; return content; }
    /// <summary>
    /// Each base URI the session asks for is served by a Downloader over this origin, with fallback
    /// off, an empty provider origin and no mirror resolver.
    /// </summary>
    static SetupSession Session(Origin origin) => new(Trust, u => new Downloader(u, origin, false, new Origin(), null));
    /// <summary>
    /// A "Game" path inside a new temp folder; the folder itself is not created.
    /// </summary>
    static string Root() => Path.Combine(Kit.TempDir(), "Game");
    static bool IsBlob(HttpRequestMessage r) => r.RequestUri!.AbsolutePath.EndsWith(".drarivik0718");

    /// <summary>
    /// Reports are delivered synchronously on the calling thread, unlike Progress&lt;T&gt;, so
    /// assertions see every report in order.
    /// </summary>
    sealed class Sink<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

    [Fact]
    public async Task CatalogReadsTheThreeManifests()
    {
        var (origin, current) = Serve();
        var catalog = await Session(origin).ReadCatalogAsync(default);
        Assert.Equal(current.Version, catalog.Current.Version);
        Assert.Equal(current.Version, catalog.Install.Version);
        Assert.Equal(ReleaseCodec.LauncherPurpose, catalog.Launcher.Purpose);
    }

    [Fact]
    public async Task CatalogRefusesSwappedMismatchedOrInactiveReleases()
    {
        // Three tamperings: the launcher manifest served as the game's current release, an install
        // release with another version, and a current release that only becomes required an hour
        // from now.
        foreach (var change in new Action<Origin, Release>[]
        {
            (o, c) => o.Files[G + "beta.json"] = o.Files[L + "launcher.json"],
            (o, c) => o.Files[G + "install.json"] = Kit.Sign(c with { Version = "1.0.9", InstallFiles = c.RuntimeFiles }),
            (o, c) => o.Files[G + "beta.json"] = Kit.Sign(c with { RequiredAt = Kit.Now.AddHours(1) }),
        })
        {
            // Each tampering starts from a freshly served origin, so the changes never pile up.
            var (origin, current) = Serve();
            change(origin, current);
            await Assert.ThrowsAsync<InvalidDataException>(() => Session(origin).ReadCatalogAsync(default));
        }
    }

    [Fact]
    public async Task RunInstallsClientAndLauncher()
    {
        var (origin, current) = Serve();
        var root = Root();
        var session = Session(origin);
        var reports = new List<SetupProgress>();
        Task? second = null;
        // The first report starts a second run on another root through the same session. It is
        // awaited later and must fail, which shows the session refuses a run begun while one is in
        // progress.
        var result = await session.RunAsync(root, new Sink<SetupProgress>(p => { reports.Add(p); second ??= session.RunAsync(Root(), null, default); }), default);
        result.Verify();
        await Assert.ThrowsAsync<InvalidDataException>(() => second!);
        Assert.Equal((root, current.Version), (result.Root, result.Version));
        Assert.True(new Drarivik.Update.Installer(root, Kit.Pem, ReleaseCodec.Beta).Installed(current));
        // Both the channel-current file and the floor file are written under .update-state at the
        // install root.
        Assert.True(File.Exists(Path.Combine(root, ".update-state", LauncherHome.ChannelCurrentName(ReleaseCodec.Beta))));
        Assert.True(File.Exists(Path.Combine(root, ".update-state", LauncherHome.FloorName(ReleaseCodec.Beta))));
        Assert.Equal(root, SetupPreferences.TryRead());
        // Reports that allow pausing form the download phase and come first.
        var downloads = reports.TakeWhile(p => p.CanPause).ToList();
        // The total is every client blob plus the 4096-byte launcher blob served by Serve.
        var total = current.Files.Sum(f => f.BlobBytes) + 4096;
        Assert.All(downloads, p => Assert.Equal(total, p.TotalBytes));
        Assert.Equal(total, downloads[^1].DoneBytes);
        Assert.NotEmpty(reports.Skip(downloads.Count));
        // Later steps do report progress, but none of them allows pausing.
        Assert.DoesNotContain(reports.Skip(downloads.Count), p => p.CanPause);
    }

    [Fact]
    public async Task CancelledRunResumesWithRange()
    {
        var (origin, _) = Serve();
        var root = Root();
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Session(origin).RunAsync(root, new Sink<SetupProgress>(p => { if (p.DoneBytes > 0) cts.Cancel(); }), cts.Token));
        Assert.DoesNotContain(origin.Requests, r => r.Headers.Range is not null);
        (await Session(origin).RunAsync(root, null, default)).Verify();
        Assert.Contains(origin.Requests, r => IsBlob(r) && r.Headers.Range?.Ranges.Single().From > 0);
    }

    [Fact]
    public async Task TransientFailuresAreRetried()
    {
        var (origin, _) = Serve();
        var failed = new HashSet<string>();
        // HashSet.Add is true only the first time, so the first blob request and the first
        // beta.json request each get one 503 and later requests pass through. A count of 2 shows
        // both failures were hit and the run still verified.
        origin.Intercept = r => (IsBlob(r) ? "blob" : r.RequestUri!.AbsolutePath) is var key && key is "blob" or "/beta.json" && failed.Add(key)
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null;
        (await Session(origin).RunAsync(Root(), null, default)).Verify();
        Assert.Equal(2, failed.Count);
    }

    [Fact]
    public async Task RunRefusesForeignFolders()
    {
        var (origin, current) = Serve();
        var session = Session(origin);
        var foreign = Root();
        Kit.Write(foreign, "notes.txt", [1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(foreign, null, default));
        var file = Root();
        File.WriteAllBytes(file, [1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(file, null, default));
        // Both refusals happen before any request is sent.
        Assert.Empty(origin.Requests);

        // A missing blob (404) fails the run at once and leaves the folder claimed by setup.
        var root = Root();
        // Files[1] is the first startup dependency; its blob is removed to force a 404.
        var blob = G + current.Files[1].BlobSha256 + ".drarivik0718";
        origin.Files.Remove(blob);
        await Assert.ThrowsAsync<HttpRequestException>(() => session.RunAsync(root, null, default));
        // Exactly one request is made for it, so a 404 is not retried.
        Assert.Single(origin.Requests, r => r.RequestUri!.AbsoluteUri == blob);
        Kit.Write(root, "notes.txt", [1]);
        // The failed run left setup state in the folder; once a foreign file is added, that folder
        // is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(root, null, default));
        var copy = Root();
        // A copy of setup.json in another folder does not let setup claim that folder.
        Kit.Write(copy, ".update-state/setup.json", File.ReadAllBytes(Path.Combine(root, ".update-state/setup.json")));
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(copy, null, default));
    }

    [Fact]
    public async Task RunRefusesAnOlderRelease()
    {
        var root = Root();
        (await Session(Serve(2).Origin).RunAsync(root, null, default)).Verify();
        var (origin, _) = Serve(1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Session(origin).RunAsync(root, null, default));
        // The older release is refused before any blob is requested.
        Assert.DoesNotContain(origin.Requests, IsBlob);
    }

    [Fact]
    public void SessionRefusesUnpinnedTrust()
    {
        Assert.Throws<InvalidDataException>(() => new SetupSession(Trust with { Channel = "dev" }));
        // The session accepts only the channel this trust was built with here; dev and stable are
        // both refused.
        Assert.Throws<InvalidDataException>(() => new SetupSession(Trust with { Channel = ReleaseCodec.Stable }));
    }

    [Fact]
    public void RequiredSpaceCountsEachBlobOnceLessWhatIsCached()
    {
        var a = Kit.Whole("a.dll", Kit.Bytes(1000, 1));
        var launcher = Kit.Whole(LauncherHome.Filename, Kit.Bytes(100, 2));
        var cache = Kit.TempDir();
        // Subtracts fixed offsets so the remainder is 2000 with nothing cached. That remainder
        // falls by the bytes in a usable partial file and reaches zero once the finished blob is
        // cached.
        long Space() => SetupSession.RequiredSpace([a, a with { Path = "b.dll" }], launcher, cache) - 2000 - 300 - (512L << 20);
        Assert.Equal(2000, Space());
        Kit.Write(cache, a.BlobSha256 + Downloader.PartialSuffix, new byte[400]);
        // A 400-byte partial of the 1000-byte blob lowers the figure by 400: 2000 becomes 1600.
        Assert.Equal(1600, Space());
        Kit.Write(cache, a.BlobSha256 + Downloader.PartialSuffix, new byte[1001]);
        // A 1001-byte partial, longer than the blob, is not counted, so the figure returns to
        // 2000.
        Assert.Equal(2000, Space());
        Kit.Write(cache, a.BlobSha256 + ".drarivik0718", Kit.Bytes(1000, 1));
        // With the finished blob in the cache, neither file needs to be fetched.
        Assert.Equal(0, Space());
    }

    [Fact]
    public void PathsPickTheFirstFreeFolderAndOneBeside()
    {
        var parent = Kit.TempDir();
        // Returns the first candidate that does not exist yet; creating it makes the next call
        // pick another, and deleting the second frees it again.
        var first = SetupPaths.NewInstallDirectory(parent);
        Directory.CreateDirectory(first);
        var second = SetupPaths.NewInstallDirectory(parent);
        Directory.CreateDirectory(second);
        Assert.NotEqual(second, SetupPaths.NewInstallDirectory(parent));
        Directory.Delete(second);
        Assert.Equal(second, SetupPaths.NewInstallDirectory(parent));
        // A default beside parent/Old is the same first candidate inside parent.
        Assert.Equal(first, SetupPaths.DefaultBeside(Path.Combine(parent, "Old")));
    }

    [Fact]
    public void ValidateRefusesUnsafePaths()
    {
        var parent = Kit.TempDir();
        // Refused: a relative path, a segment ending in a dot, a trailing space, the device name
        // nul with an extension, a 140-character segment and a folder under the roaming
        // application data folder.
        foreach (var path in new[] { "Games/Game", Path.Combine(parent, "Game.", "x"), Path.Combine(parent, "Game "), Path.Combine(parent, "nul.txt"),
            Path.Combine(parent, new string('g', 140)), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Game") })
            Assert.Throws<InvalidDataException>(() => SetupPaths.Validate(path));
    }

    [Fact]
    public void PreferenceRemembersTheRoot()
    {
        var store = Kit.TempDir();
        var root = Root();
        // With an explicit store, Remember writes there and reports success.
        Assert.True(SetupPreferences.Remember(root, store));
        Assert.Equal(root, SetupPreferences.TryRead(store));
    }

    [Fact]
    public void PreferenceReadsAsNoneWhenAbsentOfAnotherVersionOrInvalid()
    {
        var store = Kit.TempDir();
        var root = Root();
        Assert.Null(SetupPreferences.TryRead(store));
        SetupPreferences.Remember(root, store);
        var file = Directory.GetFiles(store, "*.json").Single();
        var text = File.ReadAllText(file);
        // A record changed from ":1" to ":2" reads as none, as does one whose root has been
        // rewritten to the relative "Game".
        File.WriteAllText(file, text.Replace(":1", ":2"));
        Assert.Null(SetupPreferences.TryRead(store));
        File.WriteAllText(file, text.Replace(root, "Game"));
        Assert.Null(SetupPreferences.TryRead(store));
    }

    [Fact]
    public void ResultRefusesAMovedOrChangedLauncherAndUnfinishedSetup()
    {
        var root = Root();
        var content = Kit.Bytes(4096, 99);
        Kit.Write(root, LauncherHome.Filename, content);
        Kit.Write(root, "x/" + LauncherHome.Filename, content);
        // Builds a result from the root, a launcher path, a signed launcher manifest for content,
        // the key, the channel and a version.
        SetupResult Result(string launcher) => new(root, launcher, Kit.Sign(Kit.Launcher(1, content)), Kit.Pem, ReleaseCodec.Beta, "1.0.1");
        var target = LauncherHome.Target(root);
        Result(target).Verify();
        // Identical bytes at a path other than LauncherHome.Target are refused.
        Assert.Throws<InvalidDataException>(() => Result(Path.Combine(root, "x", LauncherHome.Filename)).Verify());
        Kit.Write(root, ".update-state/.setup", []);
        // While the .update-state/.setup marker exists, Verify refuses even the correct launcher.
        Assert.Throws<InvalidDataException>(() => Result(target).Verify());
        File.Delete(Path.Combine(root, ".update-state/.setup"));
        File.WriteAllBytes(target, Kit.Bytes(4096, 98));
        // Changed launcher bytes no longer match the signed manifest and are refused.
        Assert.Throws<InvalidDataException>(() => Result(target).Verify());
    }

    [Fact]
    public async Task TransferFiguresCountRateAndStatus()
    {
        var origin = new Origin();
        origin.Files[G + "a"] = Kit.Bytes(3000, 1);
        var meter = new SetupTransferMeter();
        using var client = new HttpClient(new SetupCountingHandler(origin, meter, true));
        await client.GetByteArrayAsync(G + "a");
        // The counting handler adds the body bytes it passes through to the meter: 3000.
        Assert.Equal(3000, meter.ReceivedBytes);
        var rate = new SetupDownloadRate();
        Assert.Null(rate.Sample(0, TimeSpan.Zero));
        // Traced: the first sample only sets a start, then 3,000,000 bytes over 1.5 s gives
        // 2,000,000 per second.
        Assert.Equal(2_000_000, rate.Sample(3_000_000, TimeSpan.FromSeconds(1.5)));
        // A count lower than the last one gives null and restarts from there, so 300 bytes at 3 s
        // gives (300 - 100) / 1 = 200.
        Assert.Null(rate.Sample(100, TimeSpan.FromSeconds(2)));
        Assert.Equal(200, rate.Sample(300, TimeSpan.FromSeconds(3)));
        origin.Intercept = _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        // The strict handler turns a 503 into an HttpRequestException that carries the status.
        using var strict = new HttpClient(new SetupHttpHandler(origin));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Assert.ThrowsAsync<HttpRequestException>(() => strict.GetAsync(G + "a"))).StatusCode);
    }

    [Fact]
    public async Task TransferFiguresRulesAndBranches()
    {
        // Every request gets the status named by its last URL segment and a 10-byte body.
        var origin = new Origin { Intercept = r => new HttpResponseMessage((HttpStatusCode)int.Parse(r.RequestUri!.Segments[^1])) { Content = new ByteArrayContent(new byte[10]) } };
        var meter = new SetupTransferMeter();
        using (var client = new HttpClient(new SetupCountingHandler(origin, meter, true))) await client.GetAsync(G + "404");
        Assert.Equal(0, meter.ReceivedBytes);
        using (var client = new HttpClient(new SetupCountingHandler(origin, meter, false))) await client.GetAsync(G + "404");
        // With true, the body of a failed response is not counted; with false it is, adding 10.
        Assert.Equal(10, meter.ReceivedBytes);

        using var strict = new HttpClient(new SetupHttpHandler(origin));
        foreach (var status in new[] { 408, 429, 504 })
            Assert.Equal((HttpStatusCode)status, (await Assert.ThrowsAsync<HttpRequestException>(() => strict.GetAsync(G + status))).StatusCode);
        // 408, 429 and 504 are thrown, while a 404 comes back as an ordinary response.
        Assert.Equal(HttpStatusCode.NotFound, (await strict.GetAsync(G + "404")).StatusCode);

        // The window keeps two seconds of samples; a second sample at the same time gives nothing.
        var rate = new SetupDownloadRate();
        foreach (var (bytes, seconds) in new[] { (0, 0), (1000, 1), (2000, 2) }) rate.Sample(bytes, TimeSpan.FromSeconds(seconds));
        // Only the samples from 1 s onward remain, so (5000 - 1000) / (3 - 1) = 2000.
        Assert.Equal(2000, rate.Sample(5000, TimeSpan.FromSeconds(3)));
        Assert.Null(rate.Sample(6000, TimeSpan.FromSeconds(3)));
        // A negative byte count throws instead of being sampled.
        Assert.Throws<ArgumentOutOfRangeException>(() => rate.Sample(-1, TimeSpan.Zero));
    }
}
