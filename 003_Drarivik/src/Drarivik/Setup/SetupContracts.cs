/*
 * Defines the data that setup passes around: the pinned key, channel and origins, progress
 * reports, and a catalog that pairs three signed release envelopes with their decoded releases.
 * SetupCatalog.Verify decodes all three envelopes with one key and channel. It builds the catalog
 * only after the purpose and consistency checks pass.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Drarivik.Update;

namespace Drarivik.Setup;

/// <summary>Build-pinned release trust and the origins of the two required files.</summary>
public sealed record SetupTrust(string PublicKey, string Channel, Uri GameOrigin, Uri LauncherOrigin);

/// <summary>Stable progress vocabulary.</summary>
public sealed record SetupProgress(
    string Stage,
    string Detail,
    double? Fraction,
    bool CanPause,
    long DoneBytes = 0,
    long TotalBytes = 0);

/// <summary>
/// Exact signed release provenance captured before an install is published.
/// </summary>
public sealed record SetupCatalog(
    byte[] CurrentEnvelope,
    byte[] InstallEnvelope,
    byte[] LauncherEnvelope,
    Release Current,
    Release Install,
    Release Launcher)
{
    public static SetupCatalog Verify(byte[] current, byte[] install, byte[] launcher, SetupTrust trust)
    {
        // All three envelopes are decoded with the same pinned key and channel.
        var currentRelease = ReleaseCodec.Verify(current, trust.PublicKey, trust.Channel);
        var installRelease = ReleaseCodec.Verify(install, trust.PublicKey, trust.Channel);
        var launcherRelease = ReleaseCodec.Verify(launcher, trust.PublicKey, trust.Channel);
        // The install release's purpose is not tested here; ClientBootstrap.MatchesCurrent ties it
        // to the current client release instead.
        Guard.Require(
            currentRelease.Purpose == ReleaseCodec.ClientPurpose &&
            launcherRelease.Purpose == ReleaseCodec.LauncherPurpose &&
            currentRelease.Required(DateTimeOffset.UtcNow) &&
            launcherRelease.Required(DateTimeOffset.UtcNow),
            "signed setup release is not an active client and launcher purpose");
        Guard.Require(currentRelease.RuntimeFiles is not null, "game setup release has no runtime manifest");
        ClientBootstrap.MatchesCurrent(installRelease, currentRelease);
        // The raw envelope bytes are kept beside the decoded releases so InstallVerifier can
        // verify them again while it holds its locks.
        return new SetupCatalog(current, install, launcher, currentRelease, installRelease, launcherRelease);
    }
}
