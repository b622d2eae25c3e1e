/*
 * Tests the launcher's desktop-shortcut step and the pinned setup trust. Ensure records its
 * decision in a per-home state file, so a later call with no flag still creates nothing. Ensure
 * also refuses executables that are not the launcher.
 */
using System.Security.Cryptography;
using System.Text;
using Alrenex.Launcher;
using Drarivik.Setup;
using Drarivik.Update;
using Xunit;

namespace Program.Tests;

public class LauncherDesktopTests
{
    [Fact]
    public void PinnedTrustOpensASetupSession() => new SetupSession(Launcher.UpdateSettings.CreateSetupTrust());

    [Fact]
    public void PreviouslyInstalledLauncherGetsNoShortcutAndKeepsThatAnswer()
    {
        var home = Kit.TempDir();
        var state = Kit.TempDir();
        var executable = Path.Combine(home, LauncherHome.Filename);
        Kit.Write(home, LauncherHome.Filename, [1]);
        Assert.Empty(LauncherDesktop.Ensure(executable, Kit.TempDir(), previouslyInstalled: true, stateDirectory: state));
        // The state file is named after the upper-case hex SHA-256 of the upper-cased home path in
        // UTF-8, plus ".json".
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(home.ToUpperInvariant())));
        Assert.True(File.Exists(Path.Combine(state, hash + ".json")));
        // Without its recorded state this call would try to create a shortcut.
        Assert.Empty(LauncherDesktop.Ensure(executable, Kit.TempDir(), stateDirectory: state));
    }

    [Fact]
    public void EnsureRefusesWhatIsNotTheLauncher()
    {
        var home = Kit.TempDir();
        Kit.Write(home, "Other.exe", [1]);
        Assert.Throws<InvalidDataException>(() => LauncherDesktop.Ensure(Path.Combine(home, "Other.exe"), Kit.TempDir(), true, Kit.TempDir()));
        // Besides a file with another name, a path carrying the launcher's name where no file
        // exists is refused too.
        Assert.Throws<InvalidDataException>(() => LauncherDesktop.Ensure(Path.Combine(home, LauncherHome.Filename), Kit.TempDir(), true, Kit.TempDir()));
    }
}
