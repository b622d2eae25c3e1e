/*
 * Configures an installation session from a trust record, builds metered downloaders, reads three
 * manifests and verifies them together into a catalog, and lets only one run proceed at a time.
 * Static helpers estimate the disk space needed, classify failures that may be retried, and check
 * that a target directory is empty or holds a recognized prior install. SetupTransferMeter totals
 * the received bytes across every handler it is given. SetupDownloadRate turns cumulative byte and
 * time samples into a recent bytes-per-second figure.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Drarivik.Update;
using static App.Text.StringTable;

namespace Drarivik.Setup;

public sealed partial class SetupSession
{
    private readonly SetupTrust trust;
    private readonly Func<Uri, Downloader> downloader;
    private readonly SemaphoreSlim gate = new(1, 1);
    public SetupTransferMeter Transfer { get; }

    public SetupSession(SetupTrust trust) : this(trust, null, null) { }

    public SetupSession(SetupTrust trust, Func<Uri, Downloader>? downloader, SetupTransferMeter? transfer = null)
    {
        // The channel must be one of two values, and the second channel also pins both origins to
        // fixed URIs.
        Guard.Require(trust.Channel == LoadString78() || trust.Channel == LoadString7(), LoadString79());
        if (trust.Channel == LoadString7()) Guard.Require(trust.GameOrigin.AbsoluteUri == LoadString80() && trust.LauncherOrigin.AbsoluteUri == LoadString81(), LoadString82());
        this.trust = trust;
        Transfer = transfer ?? new();
        // The default factory turns off redirects and decompression, and both of its handlers feed
        // the same Transfer meter; only the second channel gets a mirror resolver.
        this.downloader = downloader ?? (u => {
            var inner = new SetupHttpHandler(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None });
            var metered = new SetupCountingHandler(inner, Transfer, true);
            return new(u, metered, false,
                new SetupCountingHandler(ProviderNodes.Handler(DecompressionMethods.None), Transfer, false),
                trust.Channel == LoadString7() ? new LanzouMirrorResolver(null) : null);
        });
    }

    public async Task<SetupCatalog> ReadCatalogAsync(CancellationToken ct)
    {
        // Fresh downloaders are made for each read and disposed on return; the three manifests are
        // fetched one after another and checked together against trust.
        using var game = downloader(trust.GameOrigin);
        using var launcher = downloader(trust.LauncherOrigin);
        var currentEnvelope = await game.Manifest(ct, RuntimeIntegrity.ManifestName(trust.Channel, false));
        var installEnvelope = await game.Manifest(ct, LoadString100());
        var launcherEnvelope = await launcher.Manifest(ct, LoadString101());
        return SetupCatalog.Verify(currentEnvelope, installEnvelope, launcherEnvelope, trust);
    }

    public async Task<SetupResult> RunAsync(string selected, IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        // A zero timeout means a second concurrent call fails at once instead of queueing behind
        // the first.
        Guard.Require(await gate.WaitAsync(0, ct), LoadString102());
        try { return await RunCore(selected, progress, ct); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Sums the larger of target and base size per file, the blob need per distinct blob hash, and
    /// the launcher, plus 512 MiB of headroom; checked makes overflow throw.
    /// </summary>
    public static long RequiredSpace(IEnumerable<UpdateFile> files, UpdateFile launcher, string? cache = null, string? launcherCache = null)
    {
        var a = files.ToArray();
        return checked(
            a.Sum(f => Math.Max(f.TargetBytes, f.BaseBytes)) +
            a.DistinctBy(f => f.BlobSha256).Sum(f => RequiredSpace(f, cache)) +
            (launcher is null ? 0 : checked(launcher.TargetBytes + RequiredSpace(launcher, launcherCache))) + 512L * 1024 * 1024);
    }

    private static long RequiredSpace(UpdateFile f, string? cache)
    {
        // With no cache a blob needs twice its size; a complete cached blob needs nothing, and a
        // partial file reduces the need, e.g. blob 100 with 30 present gives 170; a partial file
        // larger than the blob is ignored.
        if (cache is null) return checked(f.BlobBytes * 2);
        if (Guard.Matches(Guard.Inside(cache, f.BlobSha256 + LoadString14()), f.BlobSha256, f.BlobBytes)) return 0;
        var path = Guard.Inside(cache, f.BlobSha256 + LoadString83());
        var have = new FileInfo(path).Exists ? new FileInfo(path).Length : 0L;
        if (have > f.BlobBytes) have = 0;
        return checked(f.BlobBytes * 2 - have);
    }

    private static bool Transient(Exception e)
    {
        if (e is OperationCanceledException) return true;
        if (e is not HttpRequestException h) return false;
        var s = h.StatusCode;
        // A missing status means no response arrived; 408, 429 and 500 to 504 count as retryable,
        // as does cancellation.
        return s is null || s is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)s >= 500 && (int)s <= 504;
    }

    private static void Empty(string path, SetupCatalog? catalog, bool defaultMacPath = false)
    {
        SetupPaths.Validate(path);
        Guard.Require(!File.Exists(path), LoadString84());
        if (!Directory.Exists(path)) return;
        // Taking 1025 entries is enough to detect going over the 1024 limit without listing a huge
        // directory.
        var entries = Directory.EnumerateFileSystemEntries(path).Take(1025).ToArray();
        Guard.Require(entries.Length <= 1024, LoadString85());
        if (entries.Length == 0) return;
        var marker = Guard.Inside(path, LoadString86());
        if (!File.Exists(marker))
        {
            // With no marker, only the default macOS path may hold a single named entry whose own
            // contents all carry one fixed name.
            Guard.Require(defaultMacPath && entries.Length == 1 && Path.GetFileName(entries[0]) == LoadString1() &&
                Directory.EnumerateFileSystemEntries(entries[0]).All(p => Path.GetFileName(p) == LoadString95()), LoadString87());
            return;
        }
        using var doc = JsonDocument.Parse(Installer.ReleaseStore.ReadFileBytes(path, LoadString88()));
        var root = doc.RootElement;
        Guard.Require(root.GetProperty(LoadString74()).GetInt32() == 1 && root.GetProperty(LoadString89()).GetString() == LoadString90() &&
            LauncherHome.Same(root.GetProperty(LoadString76()).GetString(), path), LoadString91());
        if (catalog is null) return;
        // With a catalog, each existing entry must be the first path segment of an install file or
        // one of two extra names, compared without case.
        var expected = catalog.Install.Files.Select(f => f.Path.Split('/')[0]).Append(LoadString1()).Append(LoadString92())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            Guard.Require(expected.Contains(Path.GetFileName(entry)), LoadString93());
            Guard.Inside(path, Path.GetFileName(entry));
        }
    }

    private sealed class ActionProgress<T> : IProgress<T> { private Action<T> f; public ActionProgress(Action<T> f)=>this.f=f; public void Report(T value)=>f(value); }
}
public sealed class SetupTransferMeter
{
    private long received;
    public long ReceivedBytes => Interlocked.Read(ref received);
    /// <summary>
    /// Interlocked keeps the total correct when several handlers report at once; zero and negative
    /// counts are dropped.
    /// </summary>
    internal void AddReceived(int value) { if (value > 0) Interlocked.Add(ref received, value); }
}
public sealed class SetupDownloadRate
{
    private readonly Queue<(long Bytes, TimeSpan Time)> samples = new();
    public double? Sample(long bytes, TimeSpan time)
    {
        if (bytes < 0 || time < TimeSpan.Zero) throw new ArgumentOutOfRangeException();
        // A sample going backwards in bytes or time starts a new window, and a repeat timestamp
        // returns null.
        if (samples.Count > 0 && (bytes < samples.Last().Bytes || time < samples.Last().Time)) samples.Clear();
        if (samples.Count > 0 && time == samples.Last().Time) return null;
        samples.Enqueue((bytes, time));
        while (samples.Count > 2 && (time - samples.ElementAt(1).Time >= TimeSpan.FromSeconds(2) || samples.Count > 16)) samples.Dequeue();
        var first = samples.Peek(); var seconds = (time - first.Time).TotalSeconds;
        return seconds <= 0 ? null : (bytes - first.Bytes) / seconds;
    }
}
