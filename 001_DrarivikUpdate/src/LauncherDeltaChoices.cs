namespace Drarivik.Update;

public static class LauncherDeltaChoices
{
    public const int MaximumChoices = 256;
    public static void Validate(Release release)
    {
        var delta = release.LauncherDeltas; if (delta is null) return;
        var primary = release.Files.SingleOrDefault(b => b.Path == LauncherHome.Filename);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Deltas are only allowed on a launcher release with its one file and 1 to 256 choices.
        Guard.Require(release.Purpose == ReleaseCodec.LauncherPurpose && primary is not null && delta.Length is > 0 and <= MaximumChoices, "Launcher delta choice set is invalid.");
        // Every choice must rebuild exactly the launcher from a distinct base that is not the
        // target, and the patch must be smaller than the full file.
        foreach (var choice in delta) Guard.Require(choice is not null && choice.Path == primary!.Path && choice.Kind == FileKind.Archive && choice.TargetSha256 == primary.TargetSha256 && choice.TargetBytes == primary.TargetBytes && choice.BaseSha256 is not null && ReleaseCodec.IsHash(choice.BaseSha256) && choice.BaseSha256 != primary.TargetSha256 && seen.Add(choice.BaseSha256) && choice.BaseBytes is > 0 and <= 17_179_869_184 && ReleaseCodec.IsHash(choice.BlobSha256) && choice.BlobBytes > 0 && choice.BlobBytes < primary.TargetBytes, "Invalid launcher delta choice.");
    }
}
