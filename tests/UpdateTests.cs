/*
 * xUnit tests for the update pipeline. They build releases with the Kit helpers, sign them, and
 * lay out a client folder plus a blob cache under the state folder. They then drive Installer,
 * UpdatePlan, UpdateCleanup, LauncherHome, the leases and RuntimeIntegrity, and check the files
 * left on disk. Every test starts from fresh temp folders, so no state carries from one test to
 * another. Scene and Current are the shared starting points.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Drarivik.Update;
using Xunit;

namespace Program.Tests;

using Installer = Drarivik.Update.Installer;
using static Kit;

public class UpdateTests
{
    /// <summary>
    /// Cached blobs are named by their hash plus Suffix. State is the state folder relative to a
    /// client root.
    /// </summary>
    const string Suffix = ".drarivik0718", State = ".update-state/", Beta = ReleaseCodec.Beta;

    /// <summary>
    /// A gzip entry has a null base and zero base bytes, so it applies whatever is live. It records
    /// hash and length both for the content and for the compressed blob, which is what gets cached.
    /// </summary>
    static (UpdateFile File, byte[] Blob) Gz(string path, byte[] c) { var g = Gzip(c); return (new(path, FileKind.Gzip, null, 0, Hash(c), c.Length, Hash(g), g.Length), g); }
    /// <summary>
    /// The base hash and length pin the content the delta applies to. Planning can only pick this
    /// entry when the live file hashes to from.
    /// </summary>
    static (UpdateFile File, byte[] Blob) Sparse(string path, byte[] from, byte[] to) { var d = SparseDelta(from, to); return (new(path, FileKind.Archive, Hash(from), from.Length, Hash(to), to.Length, Hash(d), d.Length), d); }
    /// <summary>
    /// Works on a copy, so the input stays as it was. XOR with 0xFF always changes the byte, so
    /// Flip(x, 9000) differs from x at offset 9000 only.
    /// </summary>
    static byte[] Flip(byte[] b, int at) { var c = b.ToArray(); c[at] ^= 0xFF; return c; }
    static string P(string root, string relative) => Path.Combine(root, relative);
    /// <summary>A client release listing Dreamer.exe and every startup dependency (Runtime/Core.dll is one, so all
    /// must be listed); the dependencies other than Runtime/Core.dll are added as small whole files, written into root when given.</summary>
    static Release Client(long sequence, UpdateFile[] files, string? root = null, UpdateFile? fullPde = null, string[]? install = null, UpdateFile[]? pdeDeltas = null, string[]? runtime = null) =>
        Kit.Client(sequence, [.. files, .. StartupDependencies.Paths.Where(p => p != "Runtime/Core.dll").Select((p, i) => { var b = Bytes(8, 100 + i); if (root != null) Write(root, p, b); return Whole(p, b); })],
            runtime: runtime, fullPde: fullPde, install: install, pdeDeltas: pdeDeltas);

    /// <summary>
    /// Searches every subfolder of the state folder. Single throws unless exactly one file matches,
    /// so each call also asserts that the name is unique.
    /// </summary>
    static string Find(string root, string name) => Directory.GetFiles(P(root, State), name, SearchOption.AllDirectories).Single();

    /// <summary>A client folder at its base and a cache holding the blobs of a release: a missing sparse PDE
    /// (rebuilt from FullPde), a replaced runtime file, a new gzip runtime file and a sparse-delta plugin.</summary>
    sealed class Scene
    {
        /// <summary>
        /// Cache is set in the constructor because it is built from Root.
        /// </summary>
        public readonly string Root = TempDir(), Cache;
        /// <summary>
        /// PdeNew is 5 × 4096 bytes with one byte flipped. PlugOld is 3 × 4096 + 100 = 12388 bytes,
        /// so the flip at 12300 in the constructor falls in its last, partial 4096-byte block.
        /// </summary>
        public readonly byte[] PdeNew = Flip(Bytes(5 * 4096, 1), 9000), ExeOld = Bytes(100, 3), ExeNew = Bytes(150, 4), Dll = Bytes(3000, 5), PlugOld = Bytes(3 * 4096 + 100, 6), PlugNew, Signed;
        public readonly Release Release;
        public Scene()
        {
            // Assigned here because a field initializer cannot read another instance field.
            PlugNew = Flip(PlugOld, 12300);
            var dll = Gz("Runtime/Core.dll", Dll); var plug = Sparse("plugins/data.bin", PlugOld, PlugNew);
            // The sparse PDE delta's base is never written to Root, so the plan has to take
            // fullPde instead. Passing Root writes the other startup dependencies with matching
            // content, so they need no change.
            Release = Client(5, [Sparse(ClientPackage.ArchiveFile, Bytes(5 * 4096, 1), PdeNew).File, Whole("Dreamer.exe", ExeNew), dll.File, plug.File], Root, fullPde: Whole(ClientPackage.ArchiveFile, PdeNew));
            Signed = Sign(Release);
            Cache = P(Root, State + "depot-blobs");
            // Each blob is written under its hash plus Suffix. PdeNew and ExeNew are cached as
            // they are, serving the whole-file entries.
            foreach (var b in new[] { PdeNew, ExeNew, dll.Blob, plug.Blob }) Write(Cache, Hash(b) + Suffix, b);
            // Only the exe and the plugin get a base. The PDE and Runtime/Core.dll are absent, so
            // undoing the install has to remove them again.
            Write(Root, "Dreamer.exe", ExeOld); Write(Root, "plugins/data.bin", PlugOld);
        }
        /// <summary>
        /// A new Installer on every access. The tests rely only on what it leaves on disk.
        /// </summary>
        public Installer Installer => new(Root, Pem, Beta);
        public byte[] Read(string relative) => File.ReadAllBytes(P(Root, relative));
        /// <summary>
        /// The callback throws once the switch index reaches 3, leaving a pending journal behind.
        /// </summary>
        public void FailLastSwitch() => Assert.Throws<IOException>(() => Installer.Install(Signed, Cache, afterSwitch: i => { if (i == 3) throw new IOException(); }));
    }

    /// <summary>A client folder holding exactly its runtime files.</summary>
    static (string Root, Release Release, byte[] Signed) Current()
    {
        // The root holds only these two files; Client writes the rest of the startup dependencies.
        var root = TempDir(); byte[] exe = Bytes(120, 21), dll = Bytes(140, 22);
        Write(root, "Dreamer.exe", exe); Write(root, "Runtime/Core.dll", dll);
        var release = Client(4, [Whole("Dreamer.exe", exe), Whole("Runtime/Core.dll", dll)], root);
        return (root, release, Sign(release));
    }

    [Fact]
    public void SignedReleasesRoundTripAndRefuseForgeries()
    {
        // pdeNew differs from pdeOld at offset 100 only.
        byte[] pdeOld = Bytes(5 * 4096, 1), pdeNew = Flip(pdeOld, 100);
        var client = Client(7, [Sparse(ClientPackage.ArchiveFile, pdeOld, pdeNew).File, Whole("Dreamer.exe", Bytes(64, 2)), Gz("Runtime/Core.dll", Bytes(64, 3)).File, Whole("Dreamer.cfg", Bytes(40, 4))],
            fullPde: Whole(ClientPackage.ArchiveFile, pdeNew), install: ["Dreamer.cfg"], pdeDeltas: [Sparse(ClientPackage.ArchiveFile, Flip(pdeOld, 9000), pdeNew).File]);
        // The releases are compared as serialized JSON because they hold arrays, and record
        // equality compares arrays by reference.
        foreach (var release in new[] { client, Launcher(3, Bytes(64, 5)) })
            Assert.Equal(JsonSerializer.Serialize(release, ReleaseCodec.Json), JsonSerializer.Serialize(ReleaseCodec.Verify(Sign(release), Pem, Beta, release.Sequence), ReleaseCodec.Json));

        var good = Sign(client);
        // Swaps in the payload of a release with a changed title but keeps the original signature,
        // so Verify has to detect the changed payload.
        var forged = JsonSerializer.Deserialize<Envelope>(good, ReleaseCodec.Json)! with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(client with { Title = "forged" }, ReleaseCodec.Json)) };
        using var weak = RSA.Create(1024);
        Assert.Throws<InvalidDataException>(() => ReleaseCodec.Verify(JsonSerializer.SerializeToUtf8Bytes(forged, ReleaseCodec.Json), Pem, Beta));
        // The weak key signs and its own public key is passed, yet Verify still refuses.
        Assert.Throws<InvalidDataException>(() => ReleaseCodec.Verify(ReleaseCodec.Sign(client, weak), weak.ExportSubjectPublicKeyInfoPem(), Beta));
        // The same good envelope checked with a clock 11 days ahead is refused.
        Assert.Throws<InvalidDataException>(() => ReleaseCodec.Verify(good, Pem, Beta, clock: Now.AddDays(11)));
        // A minimum sequence one above the release's own sequence is refused.
        Assert.Throws<InvalidDataException>(() => ReleaseCodec.Verify(good, Pem, Beta, client.Sequence + 1));
    }

    [Fact]
    public void SigningRefusesReleasesThatBreakTheFileRules()
    {
        UpdateFile exe = Whole("Dreamer.exe", Bytes(10, 1)), dll = Whole("Runtime/Core.dll", Bytes(10, 2)), pde = Whole(ClientPackage.ArchiveFile, Bytes(10, 3));
        // Each release differs from a valid one in one way. The cases are: an Archive PDE with no
        // base; an extra loose file; no Dreamer.exe while the runtime list names every dependency;
        // a dll delta based on the exe's hash; a fullPde whose size differs from the listed PDE; a
        // PDE delta with a foreign base; and a launcher release with a second file.
        Release[] bad =
        [
            Client(1, [exe, dll, pde with { Kind = FileKind.Archive }]),
            Client(1, [exe, dll, Whole("data/loose.bin", [1])]),
            Client(1, [dll, pde], runtime: [.. StartupDependencies.Paths]),
            Client(1, [exe, dll with { Kind = FileKind.Archive, BaseSha256 = exe.TargetSha256, BaseBytes = 10 }]),
            Client(1, [exe, dll, pde], fullPde: pde with { TargetBytes = 11, BlobBytes = 11 }),
            Client(1, [exe, dll, pde], pdeDeltas: [new(pde.Path, FileKind.Archive, Hash([9]), 1, pde.TargetSha256, 10, Hash([8]), 10)]),
            Launcher(1, [1]) with { Files = [Whole(LauncherHome.Filename, [1]), Whole("other.exe", [2])] },
        ];
        // Sign itself throws, so these rules are checked before anything gets signed.
        foreach (var release in bad) Assert.Throws<InvalidDataException>(() => ReleaseCodec.Sign(release, Key));
    }

    [Fact]
    public void InstallBringsClientFromBaseToReleaseAndRetiresCommittedJournal()
    {
        var s = new Scene(); var seen = new List<double>();
        // Records every progress fraction in the order reported.
        s.Installer.Install(s.Signed, s.Cache, progress: p => seen.Add(p.Fraction));
        Assert.True(s.Installer.Installed(s.Release));
        Assert.Equal(s.PdeNew, s.Read(ClientPackage.ArchiveFile)); Assert.Equal(s.ExeNew, s.Read("Dreamer.exe"));
        Assert.Equal(s.Dll, s.Read("Runtime/Core.dll")); Assert.Equal(s.PlugNew, s.Read("plugins/data.bin"));
        // The first report falls within 0 to 0.1 and the last is exactly 1. Comparing with the
        // sorted copy proves the fractions never decrease.
        Assert.InRange(seen[0], 0, .1); Assert.Equal(1, seen[^1]); Assert.Equal(seen.Order(), seen);

        // A commit interrupted before the journal left its pending path.
        var journal = Find(s.Root, "journal.json");
        // Moving the journal to pending.json leaves the state a commit has before the journal
        // reaches its final path. Recover has to complete that commit, so nothing stays pending
        // and the journal is back where Find located it.
        File.Move(journal, P(s.Root, State + "pending.json"));
        s.Installer.Recover();
        Assert.False(s.Installer.HasPending); Assert.True(File.Exists(journal)); Assert.True(s.Installer.Installed(s.Release));
    }

    [Fact]
    public void RecoverPutsEveryBaseBackAfterAFailedSwitch()
    {
        var s = new Scene();
        // The exception ends the install after some switches, with a journal still pending.
        s.FailLastSwitch();
        Assert.True(s.Installer.HasPending);
        s.Installer.Recover();
        // Find also asserts that recovery wrote exactly one recovered.json.
        Assert.False(s.Installer.HasPending); Find(s.Root, "recovered.json");
        Assert.Equal(s.ExeOld, s.Read("Dreamer.exe")); Assert.Equal(s.PlugOld, s.Read("plugins/data.bin"));
        // Files that had no base before the install, the PDE and Core.dll, are removed rather than
        // left as the new content.
        Assert.False(File.Exists(P(s.Root, ClientPackage.ArchiveFile))); Assert.False(File.Exists(P(s.Root, "Runtime/Core.dll")));
    }

    [Fact]
    public void InstallAndRecoverRefuseUnsafeStates()
    {
        var s = new Scene();
        // A release whose RequiredAt lies an hour ahead of Now is refused.
        Assert.Throws<InvalidDataException>(() => s.Installer.Install(Sign(s.Release with { RequiredAt = Now.AddHours(1) }), s.Cache));
        var exeBlob = P(s.Cache, Hash(s.ExeNew) + Suffix);
        File.Delete(exeBlob);
        // With one blob missing, the install is refused before the tree is touched: nothing is
        // pending, the exe is unchanged and no PDE appears.
        Assert.Throws<InvalidDataException>(() => s.Installer.Install(s.Signed, s.Cache));
        Assert.False(s.Installer.HasPending); Assert.Equal(s.ExeOld, s.Read("Dreamer.exe")); Assert.False(File.Exists(P(s.Root, ClientPackage.ArchiveFile)));
        File.WriteAllBytes(exeBlob, s.ExeNew);
        Write(s.Root, "plugins/data.bin", Flip(s.PlugOld, 1));
        // One changed byte in the plugin's base makes its hash differ from the delta's base, so
        // the install is refused. The next line restores the base.
        Assert.Throws<InvalidDataException>(() => s.Installer.Install(s.Signed, s.Cache));
        Write(s.Root, "plugins/data.bin", s.PlugOld);

        // A tree changed after a failed switch is left as found, and the pending journal blocks new installs.
        s.FailLastSwitch();
        // A switched file is changed after the failed switch. Recover then refuses instead of
        // overwriting it, leaves the journal pending and keeps the new exe. Install stays refused
        // while that journal is pending.
        Write(s.Root, "plugins/data.bin", Flip(s.PlugNew, 1));
        Assert.Throws<InvalidDataException>(() => s.Installer.Recover());
        Assert.True(s.Installer.HasPending); Assert.Equal(s.ExeNew, s.Read("Dreamer.exe"));
        Assert.Throws<InvalidDataException>(() => s.Installer.Install(s.Signed, s.Cache));
    }

    [Fact]
    public void PlanTakesTheMatchingDeltaChoiceFullPdeOrNothing()
    {
        var (root, current, _) = Current();
        // older and target each differ from old by one byte. stranger matches no base.
        byte[] old = Bytes(5 * 4096, 1), older = Flip(old, 100), target = Flip(old, 9000), stranger = Bytes(100, 9);
        var primary = Sparse(ClientPackage.ArchiveFile, old, target).File; var choice = Sparse(ClientPackage.ArchiveFile, older, target).File; var full = Whole(ClientPackage.ArchiveFile, target);
        var release = current with { Files = [.. current.Files, primary], FullPde = full, PdeDeltas = [choice] };
        // Exe and dll already match, so each plan holds only PDE operations. Live old takes the
        // primary delta, older takes the delta choice, and unknown content takes the full PDE with
        // its base set to that content (100 bytes). Live target needs nothing.
        var cases = new (byte[] Live, UpdateFile[] Ops)[] { (old, [primary]), (older, [choice]), (stranger, [full with { BaseSha256 = Hash(stranger), BaseBytes = 100 }]), (target, []) };
        foreach (var (live, ops) in cases)
        {
            Write(root, ClientPackage.ArchiveFile, live);
            var plan = UpdatePlan.Create(root, release);
            Assert.Equal(ops, plan);
            // Every operation the plan returns passes UpdatePlan.Authorized for the same release.
            Assert.All(plan, o => Assert.True(UpdatePlan.Authorized(release, o)));
        }
    }

    [Fact]
    public void CleanupDeletesVerifiedLeftoversOfACommittedInstall()
    {
        var s = new Scene(); s.Installer.Install(s.Signed, s.Cache);
        // Right after the install, cleanup answers busy with the journal as written.
        Assert.Equal("busy", UpdateCleanup.TryClean(s.Root, s.Signed, Pem, Beta).State);
        var journal = Find(s.Root, "journal.json");
        var j = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journal), ReleaseCodec.Json)!;
        // Rewriting OwnerSession to another value is what lets the later TryClean go ahead.
        File.WriteAllBytes(journal, JsonSerializer.SerializeToUtf8Bytes(j with { OwnerSession = "earlier" }, ReleaseCodec.Json));

        byte[] oldLauncher = Bytes(200, 11), launcher = Bytes(300, 12); var signedLauncher = Sign(Launcher(2, launcher));
        string Blob(byte[] b) { var path = P(s.Root, State + "launcher-file-blobs/" + Hash(b) + Suffix); Write(s.Root, path, b); return path; }
        var source = Blob(oldLauncher); LauncherHome.Install(s.Root, source, Sign(Launcher(1, oldLauncher)), Pem, Beta);
        // The second launcher install replaces the first. The kept blob is then overwritten, so it
        // no longer matches its hash-based name.
        var kept = Blob(launcher); var exe = LauncherHome.Install(s.Root, kept, signedLauncher, Pem, Beta); File.WriteAllBytes(kept, Bytes(300, 14));
        var pde = s.Release.Files[0]; var changed = P(s.Cache, pde.BlobSha256 + Suffix);
        // The PDE delta blob is filled with wrong bytes. It is the one cache file cleanup must
        // leave.
        File.WriteAllBytes(changed, Bytes((int)pde.BlobBytes, 13));

        var result = UpdateCleanup.TryClean(s.Root, s.Signed, Pem, Beta, null, new(s.Root, exe, signedLauncher));
        // The expected bytes are: the old exe and plugin copies, the fullPde blob, the blobs of
        // Files[1..4] (indices 1 to 3: exe, dll, plugin), and two copies of the old launcher. That
        // is 2 + 1 + 3 + 2 = 8 files.
        long bytes = s.ExeOld.Length + s.PlugOld.Length + s.Release.FullPde!.BlobBytes + s.Release.Files[1..4].Sum(f => f.BlobBytes) + 2 * oldLauncher.Length;
        Assert.Equal(new CleanupResult("cleaned", 8, bytes, 2), result);
        Assert.Equal(changed, Assert.Single(Directory.GetFiles(s.Cache)));
        Assert.Empty(Directory.GetFiles(P(s.Root, State), "*.old", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(P(s.Root, State), "rollback.exe", SearchOption.AllDirectories));
        // The old launcher's source blob is deleted, while the changed kept blob stays. Client and
        // launcher are both still intact.
        Assert.False(File.Exists(source)); Assert.True(File.Exists(kept)); Assert.True(s.Installer.Installed(s.Release)); Assert.Equal(launcher, File.ReadAllBytes(exe));
    }

    [Fact]
    public void CleanupKeepsBlobsWhileTheClientIsNotAtItsReleaseOrARepairIsPending()
    {
        var s = new Scene(); var blobs = Directory.GetFiles(s.Cache);
        // The client is still at its base, so cleanup fails.
        Assert.Equal("failed", UpdateCleanup.TryClean(s.Root, s.Signed, Pem, Beta).State);
        s.FailLastSwitch();
        Assert.Equal("failed", UpdateCleanup.TryClean(s.Root, s.Signed, Pem, Beta).State);
        // Neither failure removed any blob.
        Assert.Equal(blobs, Directory.GetFiles(s.Cache));
    }

    [Fact]
    public void LauncherHomeInstallsReplacesWithRollbackAndKeepsTheHigherFloor()
    {
        var root = TempDir(); byte[] first = Bytes(200, 31), second = Bytes(260, 32);
        // Each source file gets its own temp folder.
        static string Source(byte[] b) { var d = TempDir(); Write(d, "new.exe", b); return P(d, "new.exe"); }
        byte[] one = Sign(Launcher(1, first)), two = Sign(Launcher(2, second));
        var target = LauncherHome.Install(root, Source(first), one, Pem, Beta);
        Assert.Equal(P(root, LauncherHome.Filename), target); Assert.Equal(first, File.ReadAllBytes(target));
        // The hook throws during replacement, and the check after it shows the first launcher
        // still in place.
        Assert.Throws<IOException>(() => LauncherHome.Install(root, Source(second), two, Pem, Beta, () => throw new IOException()));
        Assert.Equal(first, File.ReadAllBytes(target));
        LauncherHome.Install(root, Source(second), two, Pem, Beta);
        Assert.Equal(second, File.ReadAllBytes(target));
        // After sequence 2 was installed, remembering sequence 1 is refused.
        Assert.Throws<InvalidDataException>(() => LauncherHome.Remember(root, one, Pem, Beta));

        string higher = TempDir(), lower = TempDir();
        LauncherHome.Remember(higher, Sign(Launcher(3, second)), Pem, Beta); LauncherHome.Remember(lower, one, Pem, Beta);
        // Merging the folder with the higher floor (3) raises root's floor. Merging the folder
        // with the lower floor (1) does not bring it back down, so sequence 2 is refused below.
        LauncherHome.MergeFloors(higher, root, Pem, Beta); LauncherHome.MergeFloors(lower, root, Pem, Beta);
        Assert.Throws<InvalidDataException>(() => LauncherHome.Remember(root, two, Pem, Beta));
    }

    [Fact]
    public void LauncherHomeAnswersFromTheFolder()
    {
        string game = TempDir(), fallback = TempDir();
        LauncherHome.Remember(game, Sign(Launcher(1, [1])), Pem, Beta);
        // A remembered launcher alone is not enough. Without runtime files, the folder does not
        // count and Workspace returns the fallback.
        Assert.False(LauncherHome.PreviouslyInstalled(game, Pem, Beta)); Assert.Equal(fallback, LauncherHome.Workspace(game, fallback));
        Write(game, "Dreamer.exe", [1]); Write(game, "Runtime/Core.dll", [2]);
        Assert.True(LauncherHome.PreviouslyInstalled(game, Pem, Beta)); Assert.Equal(game, LauncherHome.Workspace(game, fallback));
        using var other = RSA.Create(2048);
        // The same folder checked against a different public key does not count.
        Assert.False(LauncherHome.PreviouslyInstalled(game, other.ExportSubjectPublicKeyInfoPem(), Beta));
    }

    [Fact]
    public async Task LauncherLifetimeExitsOnlyAfterAnUncancelledDownload()
    {
        var steps = new List<string>();
        await LauncherLifetime.FinishAsync(async () => { await Task.Yield(); steps.Add("download"); }, () => steps.Add("exit"), default);
        // Exit runs only after the download finished.
        Assert.Equal(new[] { "download", "exit" }, steps);
        using var cts = new CancellationTokenSource();
        // The download cancels its own token. FinishAsync then throws and never calls exit, so the
        // count stays at 2.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LauncherLifetime.FinishAsync(() => { cts.Cancel(); return Task.CompletedTask; }, () => steps.Add("exit"), cts.Token));
        Assert.Equal(2, steps.Count);
    }

    [Fact]
    public void LeasesHoldTheVerifiedClient()
    {
        var (root, release, signed) = Current(); var other = TempDir(); var dll = P(root, "Runtime/Core.dll");
        static FileStream Exclusive(string path) => new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A lease taken with false blocks one taken with true. Once it is disposed, the true lease
        // opens.
        using (new ClientLease(root, false)) Assert.ThrowsAny<IOException>(() => new ClientLease(root, true));
        new ClientLease(root, true).Dispose();
        using (var read = new MultiInstanceReadLease(root, signed, Pem, Beta)) Assert.Equal(release.Sequence, read.Release.Sequence);
        using (MultiInstanceTransferLease.TryAcquire(root, other))
            foreach (var r in new[] { root, other }) Assert.ThrowsAny<IOException>(() => Exclusive(P(r, StateSafety.TransferLockPath)));
        foreach (var r in new[] { root, other }) Exclusive(P(r, StateSafety.TransferLockPath)).Dispose();
        // The runtime lease keeps Core.dll from being opened exclusively.
        using (new RuntimeFileLease(root, release)) Assert.ThrowsAny<IOException>(() => Exclusive(dll));
        Exclusive(dll).Dispose();
    }

    [Fact]
    public void ClientChecksRefuseChangedFilesPendingRepairOlderFloorAndUnlistedDll()
    {
        var (root, release, signed) = Current(); var exe = File.ReadAllBytes(P(root, "Dreamer.exe"));
        void Open() => new MultiInstanceReadLease(root, signed, Pem, Beta).Dispose();
        Write(root, "Dreamer.exe", Flip(exe, 0));
        // A changed exe makes the read lease ask for an update, while RuntimeFileLease refuses it
        // as invalid data.
        Assert.Throws<MultiInstanceNeedsUpdateException>(Open);
        Assert.Throws<InvalidDataException>(() => new RuntimeFileLease(root, release));
        Write(root, "Dreamer.exe", exe);
        Write(root, State + "pending.json", [1]);
        // pending.json blocks opening even though its content is a single byte.
        Assert.Throws<MultiInstanceNeedsUpdateException>(Open);
        File.Delete(P(root, State + "pending.json"));
        Write(root, State + "floor-v1-preview.json", Sign(release with { Sequence = release.Sequence + 1 }));
        // A floor file holding a higher sequence than the release is refused.
        Assert.Throws<InvalidDataException>(Open);
        Write(root, "Runtime/Extra.dll", [1]);
        // A dll under Runtime that the release does not list is refused.
        Assert.Throws<UnapprovedRuntimeException>(() => RuntimeIntegrity.CheckUnexpectedFiles(root, release));
    }
}
