/*
 * Installs a signed release into root as one journaled transaction that can be undone if it is
 * interrupted. Install verifies the release and plans the operations, then writes each target file
 * into a per-transaction staging directory and checks the base files again. It then records an
 * uncommitted journal at the pending path, switches the files into place while keeping backups,
 * verifies the whole release, and marks the journal committed before moving it into staging.
 * Recover reads a leftover journal and either retires a committed transaction or rolls back an
 * uncommitted one using the staged backups.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;

namespace Drarivik.Update;

public sealed class Installer(string root, string publicPem, string channel)
{
    /// <summary>
    /// Staging directories and the pending journal both resolve through this prefix inside root.
    /// </summary>
    string UpdaterPath(string c) => Guard.Inside(root, StringTable.TextEntry155() + c);
    /// <summary>
    /// This stays true until a run of Install or Recover moves the journal into its staging
    /// directory.
    /// </summary>
    public bool HasPending => File.Exists(UpdaterPath(StringTable.TextEntry156()));
    /// <summary>
    /// The unexpected-files check runs first, and then every release file must match its target
    /// hash and length.
    /// </summary>
    public bool Installed(Release release) { RuntimeIntegrity.CheckUnexpectedFiles(root, release); return release.Files.All(IsInstalled); }

    bool IsInstalled(UpdateFile c) => Guard.Matches(Guard.Inside(root, c.Path), c.TargetSha256, c.TargetBytes);

    /// <summary>
    /// The base is checked before staging, after staging, before each switch and after a rollback,
    /// so a file changed in between stops the process.
    /// </summary>
    void RequireBase(UpdateFile c)
    {
        var p = Guard.Inside(root, c.Path);
        // Absence is valid for new files and must remain absence until after the final commitment decision.
        Guard.Require(c.BaseSha256 is null ? !File.Exists(p) : Guard.Matches(p, c.BaseSha256, c.BaseBytes), StringTable.TextEntry60() + c.Path + StringTable.TextEntry157());
    }

    /// <summary>
    /// Each call to afterSwitch receives the index of an operation that has just been switched. The
    /// clock value replaces the current time for signature verification and for the Required check.
    /// </summary>
    public void Install(byte[] signedRelease, string cache, DateTimeOffset? clock = null, Action<int>? afterSwitch = null, Action<UpdateProgress>? progress = null)
    {
        var release = ReleaseCodec.Verify(signedRelease, publicPem, channel, clock: clock);
        using var lease = new ClientLease(root, installing: true, replacingProgram: release.Schema == 3);
        Guard.Require(!HasPending, StringTable.TextEntry158());
        Guard.Require(release.Purpose == StringTable.TextEntry1(), StringTable.TextEntry159());
        Guard.Require(release.Required(clock ?? DateTimeOffset.UtcNow), StringTable.TextEntry160());
        // Planning progress is scaled into the first 10% of the overall fraction.
        var operations = UpdatePlan.Create(root, release, p => progress?.Invoke(p with { Fraction = p.Fraction * .1 }));
        // When there is nothing to change, no journal or staging directory is created.
        if (operations.Length == 0) { progress?.Invoke(new(StringTable.TextEntry161(), 1)); return; }
        foreach (var operation in operations) RequireBase(operation);
        // Space is reserved for both staged output and backups plus 64 MiB. For example, a target
        // of 10 MiB over an 8 MiB base plus a new 5 MiB file gives 10 + 5 + 64 = 79 MiB.
        long required = operations.Sum(x => Math.Max(x.TargetBytes, x.BaseBytes)) + 64L * 1024 * 1024;
        Guard.Require(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace >= required, StringTable.TextEntry162());
        // The fresh transaction id names the staging directory and is recorded in the journal,
        // where Recover uses it to find that directory.
        var id = StringTable.TextEntry163() + Guid.NewGuid().ToString(StringTable.TextEntry88());
        var staging = UpdaterPath(id);
        Directory.CreateDirectory(staging);
        // The floor of 1 prevents a division by zero when every target is empty.
        long stagedBytes = 0, totalBytes = Math.Max(1, operations.Sum(x => x.TargetBytes));
        for (int index = 0; index < operations.Length; index++)
        {
            // Each blob is located in the cache by its hash and checked before it is used.
            var file = operations[index]; var blob = Guard.Inside(cache, file.BlobSha256 + StringTable.TextEntry91());
            Guard.Require(Guard.Matches(blob, file.BlobSha256, file.BlobBytes), StringTable.TextEntry164());
            // Staged files are named only by operation index, so the switch loop can find them
            // again.
            var output = Guard.Inside(staging, index + StringTable.TextEntry165());
            if (file.Kind == StringTable.TextEntry58())
            {
                SparseDelta.Apply(Guard.Inside(root, file.Path), blob, output, file, written => progress?.Invoke(new(StringTable.TextEntry643(), .1 + .7 * (stagedBytes + written * file.TargetBytes) / totalBytes)));
            }
            else
            {
                using var source = File.OpenRead(blob); using Stream reader = file.Kind == StringTable.TextEntry3() ? new GZipStream(source, CompressionMode.Decompress) : source;
                using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None); var buffer = new byte[64 * 1024]; int n;
                // Overlong output is rejected before it is written. Staging spans 10–80%: with
                // totalBytes 200, stagedBytes 100 and 50 bytes written, the fraction is .1 + .7 ×
                // 150 / 200 = .625.
                while ((n = reader.Read(buffer)) != 0) { Guard.Require(target.Length + n <= file.TargetBytes, StringTable.TextEntry166()); target.Write(buffer, 0, n); progress?.Invoke(new(StringTable.TextEntry643(), .1 + .7 * (stagedBytes + 1.0 * target.Length / Math.Max(1, file.TargetBytes) * file.TargetBytes) / totalBytes)); }
                // The data is flushed to disk before the hash check and before the journal refers
                // to it.
                target.Flush(true);
            }
            Guard.Require(Guard.Matches(output, file.TargetSha256, file.TargetBytes), StringTable.TextEntry167()); stagedBytes += file.TargetBytes;
        }
        // Base files are checked again because staging may take a long time.
        foreach (var operation in operations) RequireBase(operation);
        // The journal, holding the full signed envelope, is flushed uncommitted before anything in
        // root changes.
        var journal = new Journal(id, Convert.ToBase64String(signedRelease), false, operations, UpdateCleanup.Session);
        Guard.FlushJson(UpdaterPath(StringTable.TextEntry156()), journal);
        for (int i = 0; i < operations.Length; i++)
        {
            // The game-running check and the base check are repeated before every switch. The
            // parent directory is created for new files.
            Guard.Require(!ClientLease.GameRunning(), StringTable.TextEntry168()); var file = operations[i]; RequireBase(file); var destination = Guard.Inside(root, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var incoming = Guard.Inside(staging, i + StringTable.TextEntry165()); var backup = Guard.Inside(staging, i + StringTable.TextEntry169());
            // A new file is moved into place. An existing one is swapped with File.Replace, which
            // leaves the old content at the backup path that Recover depends on.
            if (file.BaseSha256 is null) File.Move(incoming, destination); else File.Replace(incoming, destination, backup);
            afterSwitch?.Invoke(i); progress?.Invoke(new(StringTable.TextEntry170(), .8 + .05 * (i + 1) / operations.Length));
        }
        long verified = 0, verifyTotal = Math.Max(1, release.Files.Sum(x => x.TargetBytes));
        // All release files are verified, not just the changed ones, over the 85–99% range.
        foreach (var file in release.Files) { Guard.Require(Guard.Matches(Guard.Inside(root, file.Path), file.TargetSha256, file.TargetBytes, (done, _) => progress?.Invoke(new(StringTable.TextEntry642(), .85 + .14 * (verified + done) / verifyTotal))), StringTable.TextEntry171()); verified += file.TargetBytes; }
        RuntimeIntegrity.CheckUnexpectedFiles(root, release);
        // The journal is marked committed before it is moved, so a crash in between leaves Recover
        // only a confirmation to do.
        Guard.FlushJson(UpdaterPath(StringTable.TextEntry156()), journal with { Committed = true });
        // Moving the journal clears HasPending.
        File.Move(UpdaterPath(StringTable.TextEntry156()), Guard.Inside(staging, StringTable.TextEntry172())); progress?.Invoke(new(StringTable.TextEntry173(), 1));
    }

    public void Recover()
    {
        if (!HasPending) return;
        var journalPath = UpdaterPath(StringTable.TextEntry156());
        // The journal is size-checked before it is read into memory.
        Guard.Require(new FileInfo(journalPath).Length <= 2 * 1024 * 1024, StringTable.TextEntry174());
        byte[] raw = File.ReadAllBytes(journalPath);
        var journal = JsonSerializer.Deserialize<Journal>(raw, ReleaseCodec.Json) ?? throw new InvalidDataException(StringTable.TextEntry175());
        Guard.Require(System.Text.RegularExpressions.Regex.IsMatch(journal.Transaction, StringTable.TextEntry176()), StringTable.TextEntry177());
        var envelopeBytes = Convert.FromBase64String(journal.Envelope);
        // PublishedAt comes from the payload before verification and serves only as the clock for
        // Verify.
        var publishedAt = JsonSerializer.Deserialize<Release>(Convert.FromBase64String(JsonSerializer.Deserialize<Envelope>(envelopeBytes, ReleaseCodec.Json)!.Payload), ReleaseCodec.Json)!.PublishedAt;
        // A pending transaction predates its own recovery, so the release is verified against its recorded
        // publication instant rather than the current time.
        var release = ReleaseCodec.Verify(envelopeBytes, publicPem, channel, clock: publishedAt);
        using var lease = new ClientLease(root, installing: true, replacingProgram: release.Schema == 3);
        // The journal must be byte-identical after the lease is taken.
        Guard.Require(raw.AsSpan().SequenceEqual(File.ReadAllBytes(journalPath)), StringTable.TextEntry178());
        Guard.Require(release.Purpose == StringTable.TextEntry1(), StringTable.TextEntry179());
        var operations = journal.Operations ?? release.Files;
        // There must be 1 to 128 operations, their paths must be unique regardless of case, and
        // each must be authorized by the release.
        Guard.Require(operations.Length is > 0 and <= 128 && operations.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == operations.Length && operations.All(x => UpdatePlan.Authorized(release, x)), StringTable.TextEntry180());
        var staging = UpdaterPath(journal.Transaction);
        // A committed transaction is only confirmed and retired, and nothing is rolled back.
        if (journal.Committed) { Guard.Require(Installed(release), StringTable.TextEntry181()); File.Move(journalPath, Guard.Inside(staging, StringTable.TextEntry172())); return; }
        // Every operation's state is validated before anything is moved. For an existing file that
        // has a backup, the path may be missing, the target or the base.
        for (int i = 0; i < operations.Length; i++) { var file = operations[i]; var path = Guard.Inside(root, file.Path); if (file.BaseSha256 is null) { Guard.Require(!File.Exists(path) || Guard.Matches(path, file.TargetSha256, file.TargetBytes), StringTable.TextEntry182()); continue; } var backup = Guard.Inside(staging, i + StringTable.TextEntry169()); if (File.Exists(backup)) Guard.Require(Guard.Matches(backup, file.BaseSha256, file.BaseBytes) && (!File.Exists(path) || Guard.Matches(path, file.TargetSha256, file.TargetBytes) || Guard.Matches(path, file.BaseSha256, file.BaseBytes)), StringTable.TextEntry183()); else Guard.Require(Guard.Matches(path, file.BaseSha256, file.BaseBytes), StringTable.TextEntry184()); }
        // Restore each operation independently. An already rolled-back base (path present, no backup) is
        // accepted as the final state, so a crash between replacements never strands mixed client files.
        for (int i = operations.Length - 1; i >= 0; i--)
        {
            // Operations are processed in reverse order of the switches.
            var file = operations[i]; var path = Guard.Inside(root, file.Path); var backup = Guard.Inside(staging, i + StringTable.TextEntry169());
            // New files are moved aside into staging rather than deleted.
            if (file.BaseSha256 is null) { if (File.Exists(path)) File.Move(path, Guard.Inside(staging, i + StringTable.TextEntry185())); continue; }
            // With a backup present, File.Replace restores the base and moves the switched file
            // aside. A missing backup means this operation was never switched or was already
            // restored.
            if (File.Exists(backup)) { if (File.Exists(path)) File.Replace(backup, path, Guard.Inside(staging, i + StringTable.TextEntry185())); else File.Move(backup, path); }
        }
        foreach (var file in operations) RequireBase(file);
        // The journal is retired under a different name than in the committed case.
        File.Move(journalPath, Guard.Inside(staging, StringTable.TextEntry186()));
    }
}
