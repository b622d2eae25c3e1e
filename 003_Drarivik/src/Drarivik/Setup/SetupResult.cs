/*
 * Holds what setup produced: the install root, the launcher path, and the signed release envelope
 * with its key and channel. Verify rechecks all of it against the filesystem and the signature.
 * Launch first takes a directory-chain lock and a client lease, then runs Verify, and rehashes the
 * launcher through a read-shared stream that stays open until the process has started.
 */
using App.Text;
using Installer;
using System.Diagnostics;
namespace Drarivik.Setup;

public sealed record SetupResult(
    string Root,
    string LauncherPath,
    byte[] LauncherEnvelope,
    string PublicKey,
    string Channel,
    string Version
)
{
    // 重新向 zero-root 驗證與 home-only，避免呼叫端自行傳路徑時被繞過。
    public void Verify()
    {
        SetupPaths.Validate(Root);
        Update.Guard.Require(Update.LauncherHome.Same(LauncherPath,
                             Update.LauncherHome.Target(Root)), StringTable.LoadString40());
        var release = Update.ReleaseCodec.Verify(LauncherEnvelope, PublicKey, Channel);
        Update.Guard.Require(release.Purpose == StringTable.LoadString30() &&
                             release.Required(DateTimeOffset.UtcNow), StringTable.LoadString41());
        // Single throws unless the release lists exactly one file.
        var file = release.Files.Single();
        Update.Guard.Require(Update.Guard.Matches(LauncherPath,
                             file.TargetSha256, file.TargetBytes), StringTable.LoadString42());
        // Verification fails if the LoadString43 file already exists under Root.
        Update.Guard.Require(!File.Exists(Update.Guard.Inside(Root, StringTable.LoadString43())),
                             StringTable.LoadString44());
    }

    public void Launch()
    {
        // The lock and the lease are taken before Verify so the checked paths stay held for the
        // rest of the method.
        using var zero = new DirectoryChainLock(Root);
        using var _ = new Update.ClientLease(Root, installing: false);
        Verify();
        // FileShare.Read blocks other writers and deleters while this stream is open, so the bytes
        // hashed here are the ones Process.Start runs.
        using var sealedLauncher = new FileStream(LauncherPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var file = Update.ReleaseCodec.Verify(LauncherEnvelope, PublicKey, Channel).Files.Single();
        Update.Guard.Require(
            sealedLauncher.Length == file.TargetBytes &&
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sealedLauncher)) == file.TargetSha256,
            StringTable.LoadString45());
        // 啟動器必須在外部 Setup 關閉檔案並釋放鎖之後才可自我更新。
        using var process = Process.Start(new ProcessStartInfo(LauncherPath)
        {
            WorkingDirectory = Root,
            UseShellExecute = false
        }) ?? throw new IOException(StringTable.LoadString46());
    }
}
