namespace Drarivik.Update;

/// <summary>
/// Whole files that a new installation needs besides the runtime set, listed in InstallFiles.
/// </summary>
public static class ClientBootstrap
{
    public const int MaximumFiles = 128;

    public static bool Managed(Release release, string path) => release.InstallFiles?.Contains(path, StringComparer.Ordinal) == true;

    public static void Validate(Release release)
    {
        var listed = release.InstallFiles; if (listed is null) return;
        Guard.Require(release.Purpose == ReleaseCodec.ClientPurpose && release.RuntimeFiles is not null && listed.Length is > 0 and <= MaximumFiles
            && listed.Distinct(StringComparer.OrdinalIgnoreCase).Count() == listed.Length, "The install file list is invalid.");
        // Each listed path is one whole file of the release, with no base to depend on.
        foreach (var path in listed)
            Guard.Require(release.Files.SingleOrDefault(file => file.Path == path) is { Kind: FileKind.File, BaseSha256: null }, "An install file must be one whole release file.");
    }

    /// <summary>
    /// Throws unless the install release describes the current client: the same version and the
    /// same target for every file.
    /// </summary>
    public static void MatchesCurrent(Release install, Release current)
    {
        Guard.Require(install.Version == current.Version && install.Files.Length == current.Files.Length &&
            install.Files.All(file => current.Files.Any(c => c.Path == file.Path && c.TargetSha256 == file.TargetSha256 && c.TargetBytes == file.TargetBytes)),
            "The install release does not describe the current client.");
    }
}
