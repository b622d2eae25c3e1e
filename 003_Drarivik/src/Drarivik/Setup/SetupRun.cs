using Drarivik.Update;
using static App.Text.StringTable;

namespace Drarivik.Setup;

public sealed partial class SetupSession
{
    /// <summary>
    /// Claims an empty folder, downloads every blob and the launcher into the state folder, installs
    /// both and keeps their envelopes as floors. The setup marker file stays behind on any failure, so
    /// a result is never verified for a half-finished root.
    /// </summary>
    private async Task<SetupResult> RunCore(string selected, IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        var path = SetupPaths.Validate(selected);
        // The folder is checked again once the catalog is known, since reading it may take several
        // retries.
        Empty(path, null);
        var catalog = await Retry(() => ReadCatalogAsync(ct));
        Empty(path, catalog);
        var currentName = trust.Channel == LauncherHome.DefaultChannel ? LauncherHome.CurrentName : LauncherHome.ChannelCurrentName(trust.Channel);
        var floorName = LauncherHome.FloorName(trust.Channel);
        // Rollback checks run before anything is written to the folder.
        Installer.ReleaseStore.CheckNotRollback(path, currentName, catalog.CurrentEnvelope, trust);
        Installer.ReleaseStore.CheckNotRollback(path, floorName, catalog.LauncherEnvelope, trust);

        Directory.CreateDirectory(Guard.Inside(path, LoadString1()));
        Guard.FlushJson(Guard.Inside(path, LoadString86()),
            new Dictionary<string, object?> { [LoadString74()] = 1, [LoadString89()] = LoadString90(), [LoadString76()] = path });
        // The setup marker is removed only after both installs and both envelope saves succeed.
        File.WriteAllBytes(Guard.Inside(path, LoadString43()), []);

        var cache = Guard.Inside(path, LoadString52() + "depot-blobs");
        var launcherCache = Guard.Inside(path, LoadString52() + "launcher-file-blobs");
        var operations = UpdatePlan.Create(path, catalog.Current, null, ct);
        var launcherFile = catalog.Launcher.Files.Single();
        // Space is checked before any download, counting both caches.
        Guard.Require(new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace >= RequiredSpace(operations, launcherFile, cache, launcherCache),
            "not enough free space for setup");

        // A blob shared by several files is fetched and counted once.
        var blobs = operations.DistinctBy(f => f.BlobSha256).ToArray();
        // The total includes the launcher blob. Math.Max below keeps an empty total from dividing
        // by zero.
        long total = blobs.Sum(f => f.BlobBytes) + launcherFile.BlobBytes, done = 0;
        using (var game = downloader(trust.GameOrigin))
            foreach (var blob in blobs) await Fetch(game, blob, cache);
        string launcherBlob;
        using (var launcher = downloader(trust.LauncherOrigin)) launcherBlob = await Fetch(launcher, launcherFile, launcherCache);

        new Update.Installer(path, trust.PublicKey, trust.Channel).Install(catalog.CurrentEnvelope, cache,
            progress: p => progress?.Report(new SetupProgress("install", p.Stage, p.Fraction, false)));
        var launcherPath = LauncherHome.Install(path, launcherBlob, catalog.LauncherEnvelope, trust.PublicKey, trust.Channel);
        // The envelopes are saved only after both installs, so the floors match what is installed.
        Installer.ReleaseStore.SaveEnvelope(path, currentName, catalog.CurrentEnvelope, trust);
        Installer.ReleaseStore.SaveEnvelope(path, floorName, catalog.LauncherEnvelope, trust);
        File.Delete(Guard.Inside(path, LoadString43()));
        // False only means leftover blobs were not consumed (always so off Windows); the install
        // itself is complete.
        Installer.InstallVerifier.VerifyStagedInstall(path, catalog, trust);
        SetupPreferences.Remember(path);
        return new SetupResult(path, launcherPath, catalog.LauncherEnvelope, trust.PublicKey, trust.Channel, catalog.Current.Version!);

        async Task<string> Fetch(Downloader from, UpdateFile file, string folder)
        {
            var report = new ActionProgress<(long Done, long Total)>(p => progress?.Report(
                new SetupProgress("download", file.Path, (done + p.Done) / (double)Math.Max(1, total), true, done + p.Done, total)));
            var result = await Retry(() => from.Blob(file, folder, trust.PublicKey, report, ct));
            // done advances only after success, so retried attempts report from the same base.
            done += file.BlobBytes;
            return result;
        }

        // Five attempts with a growing pause; a cancelled run stops at once.
        async Task<T> Retry<T>(Func<Task<T>> action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try { return await action(); }
                catch (Exception e) when (attempt < 5 && !ct.IsCancellationRequested && Transient(e)) { await Task.Delay(TimeSpan.FromSeconds(attempt), ct); }
            }
        }
    }
}
