/*
 * Checks that a release's list of binary delta choices is well formed, and picks the one whose
 * base matches the file now on disk. Validate tests each choice against the release's primary file
 * through Rebuilds, sharing one set of seen base hashes, so no two choices start from the same
 * base and none starts from the primary's own base. Select validates, then opens the live file and
 * hands it to FindMatchingDelta, which filters by size before hashing.
 */
using App.Text;
using Downloads;

namespace Drarivik.Update;

public static class PdeDeltaChoices
{
    public const int MaximumChoices = 256;
    public static void Validate(Release release)
    {
        var delta = release.PdeDeltas; if (delta is null) return;
        var primary = release.Files.SingleOrDefault(b => b.Path == StringTable.TextEntry41());
        var seen = new HashSet<string>(StringComparer.Ordinal); var parent = primary?.BaseSha256; if (parent is not null) seen.Add(parent);
        Guard.Require(release.Purpose == StringTable.TextEntry1() && release.Schema is 2 or 3 && primary is not null && delta.Length is > 0 and <= MaximumChoices, "Binary delta choice set is invalid.");
        foreach (var choice in delta) Guard.Require(Rebuilds(choice, primary!, seen), "Invalid binary delta choice.");
    }
    /// <summary>
    /// A choice must rebuild the primary's exact target from a different base, with a blob smaller
    /// than that target. seen.Add returns false for a base already seen, which rejects duplicates.
    /// </summary>
    internal static bool Rebuilds(UpdateFile? choice, UpdateFile primary, HashSet<string> seen) => choice is not null && choice.Path == primary.Path && choice.Kind == StringTable.TextEntry58() && choice.TargetSha256 == primary.TargetSha256 && choice.TargetBytes == primary.TargetBytes && choice.BaseSha256 is not null && ReleaseCodec.IsHash(choice.BaseSha256) && choice.BaseSha256 != primary.TargetSha256 && seen.Add(choice.BaseSha256) && choice.BaseBytes is > 0 and <= HashedFile.MaximumBytes && ReleaseCodec.IsHash(choice.BlobSha256) && choice.BlobBytes > 0 && choice.BlobBytes < primary.TargetBytes;
    public static UpdateFile? Select(Release release, UpdateFile primary, string live)
    {
        if (primary.Path != StringTable.TextEntry41() || release.PdeDeltas is null) return null;
        Validate(release);
        var full = Path.GetFullPath(live);
        // A null fingerprint means no delta is chosen.
        using var fingerprint = HashedFile.Open(Path.GetDirectoryName(full)!, Path.GetFileName(full), null); if (fingerprint is null) return null;
        return FindMatchingDelta(release, primary, fingerprint);
    }
    internal static UpdateFile? FindMatchingDelta(Release release, UpdateFile primary, HashedFile fingerprint, CancellationToken ct = default)
    {
        if (primary.Path != StringTable.TextEntry41() || release.PdeDeltas is null) return null;
        // Sizes are compared first, so the live file is hashed only when some choice has its
        // length.
        var matches = release.PdeDeltas.Where(b => b.BaseBytes == fingerprint.Bytes).ToArray(); if (matches.Length == 0) return null;
        var hash = fingerprint.ComputeHash(HashedFile.MaximumBytes, ct);
        // Validate has made the base hashes distinct, so at most one choice matches; when none
        // matches, the result is null.
        return matches.SingleOrDefault(b => b.BaseSha256 == hash);
    }
    public static bool Authorized(Release release, UpdateFile operation)
    {
        // The operation passes only if it compares equal to one of the listed choices.
        var delta = release.PdeDeltas; return delta is not null && delta.Any(b => b == operation);
    }
}
