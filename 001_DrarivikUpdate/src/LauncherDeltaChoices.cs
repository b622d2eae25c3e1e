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
        foreach (var choice in delta) Guard.Require(PdeDeltaChoices.Rebuilds(choice, primary!, seen), "Invalid launcher delta choice.");
    }
}
