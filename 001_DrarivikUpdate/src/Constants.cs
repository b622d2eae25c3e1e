namespace Drarivik.Update;

/// <summary>
/// Purpose words of signed manifests.
/// </summary>
public static class ManifestPurpose
{
    public const string Game = ReleaseCodec.ClientPurpose;
    public const string Launcher = ReleaseCodec.LauncherPurpose;
}

public static class ReleasePurpose
{
    public const string Full = ReleaseCodec.ClientPurpose;
}

/// <summary>
/// Kinds of release files: a whole file, a gzip stream of it, or a sparse delta over a base.
/// </summary>
public static class FileKind
{
    public const string File = "file";
    public const string Archive = "sparse";
    public const string Gzip = "gzip";
}

public static class ClientPackage
{
    /// <summary>
    /// The primary PDE; a missing one is rebuilt from the release's FullPde.
    /// </summary>
    public const string ArchiveFile = "client.pde";
}

public static class AppInfo
{
    public const string ReleaseChannel = ReleaseCodec.Stable;
    public const string InstalledVersionPattern = @"^[0-9]+(\.[0-9]+){1,3}$";
    public const string ReleaseTelemetrySubmitUrl = "https://telemetry.drarivik.example/v1/downloads";
}

/// <summary>
/// Every piece of update state lives in one folder at the client root.
/// </summary>
public static class StateSafety
{
    public const string StateFolder = ".update-state/";
    public const string PendingRollbackFile = "pending.json";
    public const string TransferLockPath = StateFolder + "transfer.lock";
    public const string PreservedFloorFile = "floor.json";
}

public static class LauncherSwapMarker
{
    public const string DirectoryPrefix = StateSafety.StateFolder + "launcher-swap-";
    public const string FileName = "marker.json";
}
