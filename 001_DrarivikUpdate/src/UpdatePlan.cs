/*
 * Builds the update operations for a release by hashing each released file under root and
 * choosing, per file, no operation, the release entry as given, a delta, a full-file write or the
 * client PDE. Files already matching their target hash add nothing. Authorized checks an operation
 * against the release, accepting the forms Create produces. Progress is a fraction of total target
 * bytes.
 */
namespace Drarivik.Update;

using System.Security.Cryptography;
using App.Text;
using Downloads;

/// <summary>Enumerates the client PDE plus the known managed public-entry targets.</summary>
public static class UpdatePlan
{
    /// <summary>Hashes existing managed targets and creates delta or full-file operations as their safe bases.</summary>
    public static UpdateFile[] Create(string root, Release release, Action<UpdateProgress>? progress = null) =>
        Create(root, release, progress, CancellationToken.None);

    public static UpdateFile[] Create(string root, Release release, Action<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation and the unexpected-file check run before any target is hashed, so their
        // failures stop planning early.
        PdeDeltaChoices.Validate(release);
        RuntimeIntegrity.CheckUnexpectedFiles(root, release);
        List<UpdateFile> list = [];
        // The floor of 1 avoids division by zero when every target is empty; with targets of 300
        // and 700 bytes, progress reads 0.3 after the first.
        var total = Math.Max(1, release.Files.Sum(static c => c.TargetBytes)); long done = 0;
        foreach (var file in release.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Bytes read are capped at the file's target size, so hashing a larger existing file
            // cannot push progress past that file's share.
            using var current = HashedFile.Open(root, file.Path, (c, _) => progress?.Invoke(new("Preparing " + Path.GetFileName(file.Path), (done + Math.Min(c, file.TargetBytes)) / (double)total)));
            // An enlarged/replaced host with the exact released bytes stays safe; otherwise prefer a valid selected PDE.
            if (current?.MatchesHash(file.TargetSha256, file.TargetBytes, cancellationToken) is not true)
            {
                // A null handle is a missing file. The archive then needs the full PDE, and other
                // files become full writes with no base. For existing files the checks run in
                // order and the first match wins; a file matching none is rejected.
                if (current is null) { if (file.Kind==FileKind.Archive) { Guard.Require(file.Path==ClientPackage.ArchiveFile && release.FullPde is not null, "The released client PDE is required to complete the archive."); list.Add(release.FullPde); } else list.Add(file with{BaseSha256=null,BaseBytes=0}); }
                else if (file.BaseSha256 is not null && current.MatchesHash(file.BaseSha256, file.BaseBytes, cancellationToken)) list.Add(file);
                else if (PdeDeltaChoices.FindMatchingDelta(release, file, current, cancellationToken) is { } delta) list.Add(delta);
                else if (file.Path==ClientPackage.ArchiveFile && release.FullPde is { } full) list.Add(full with{BaseSha256=current.ComputeHash(HashedFile.MaximumBytes,cancellationToken),BaseBytes=current.Bytes});
                else if (AuxiliaryPde.Allows(release,file)) list.Add(file with{BaseSha256=current.ComputeHash(HashedFile.MaximumBytes,cancellationToken),BaseBytes=current.Bytes});
                else if (RuntimeIntegrity.Managed(release,file.Path)||ClientBootstrap.Managed(release,file.Path)) list.Add(file with{BaseSha256=current.ComputeHash(RuntimeIntegrity.MaximumFileBytes,cancellationToken),BaseBytes=current.Bytes});
                else if (ExtensionRepair.Allows(release,file)) list.Add(file with{BaseSha256=current.ComputeHash(ExtensionRepair.MaximumFileBytes,cancellationToken),BaseBytes=current.Bytes});
                else throw new InvalidDataException("The remote metadata references an unexpected target. Path: " + file.Path);
            }
            // Runs for every opened file, including ones that already matched the target.
            current?.VerifyUnchanged();
            done += file.TargetBytes;
            progress?.Invoke(new(StringTable.TextEntry61(), done / (double)total));
        }
        return [.. list];
    }

    public static bool Authorized(Release release, UpdateFile operation)
    {
        if (PdeDeltaChoices.Authorized(release, operation)) return true;
        if (ExtensionRepair.Authorized(release,operation)||AuxiliaryPde.Authorized(release,operation)) return true;
        // Runtime or bootstrap paths accept any well-formed base hash within the size limit,
        // provided the release lists the operation once its base is cleared.
        if((RuntimeIntegrity.Managed(release,operation.Path)||ClientBootstrap.Managed(release,operation.Path))&&operation.BaseSha256 is not null&&ReleaseCodec.IsHash(operation.BaseSha256)&&operation.BaseBytes is >=0 and <=RuntimeIntegrity.MaximumFileBytes&&release.Files.Any(c=>c==operation with{BaseSha256=null,BaseBytes=0}))return true;
        if (release.FullPde==operation) return true;
        // The full PDE is accepted with any well-formed base, matching what Create records for an
        // existing archive.
        if (release.FullPde is {} full&&operation.BaseSha256 is not null&&ReleaseCodec.IsHash(operation.BaseSha256)&&operation.BaseBytes is >=0 and <=HashedFile.MaximumBytes&&operation with{BaseSha256=null,BaseBytes=0}==full) return true;
        // A non-archive entry with its base cleared matches Create's operation for a missing file.
        return release.Files.Any(c=>c==operation||(c.Kind!=FileKind.Archive&&c with{BaseSha256=null,BaseBytes=0}==operation));
    }
}
