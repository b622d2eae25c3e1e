/*
 * Validates and proposes install directories. Validate checks the raw input's shape, canonicalizes
 * it through ClientDiscovery.SafeDirectory, then checks the result's length, colons, characters
 * and reserved device names, and finally requires that it is not a listed special folder or inside
 * one. NewInstallDirectory and DefaultBeside return only paths that have passed Validate.
 * SuggestedDirectory builds a candidate on the best fixed drive and returns it unvalidated.
 */
using App.Text;
using System.Text.RegularExpressions;
using System.IO;
namespace Drarivik.Setup;

public static class SetupPaths
{
    public const string DefaultFolderName = "小撤退 K-nine";

    public static string Validate(string selected)
    {
        Update.Guard.Require(!string.IsNullOrWhiteSpace(selected) &&
                             Path.IsPathFullyQualified(selected), StringTable.LoadString56());
        // These checks run on the raw input and split on both separator kinds. An empty component
        // fails, which rejects doubled or trailing separators and the bare drive root: C:\ leaves
        // an empty remainder, and splitting that gives one empty component.
        foreach (var component in selected[Path.GetPathRoot(selected)!.Length..].Split('\\', '/'))
            Update.Guard.Require(component.Length > 0 &&
                        !component.EndsWith(' ') && !component.EndsWith('.'), StringTable.LoadString57());
        var path = Update.ClientDiscovery.SafeDirectory(selected);
        // After canonicalization, the \\?\ prefix, more than 140 characters, and any colon at
        // index 2 or later are rejected, so only a drive-letter colon survives.
        Update.Guard.Require(!path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
                             path.Length <= 140 && path.IndexOf(':', 2) < 0, StringTable.LoadString59());
        foreach (var component in path[Path.GetPathRoot(path)!.Length..]
                     .Split(Path.DirectorySeparatorChar))
            Update.Guard.Require(component.Length > 0 && !component.EndsWith(' ') &&
                                 !component.EndsWith('.') &&
                                 component.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                                 !Regex.IsMatch(component, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\..*)?$",
                                     RegexOptions.IgnoreCase), StringTable.LoadString61());
        foreach (Environment.SpecialFolder root in (ReadOnlySpan<Environment.SpecialFolder>)
                 [Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                  Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
                  Environment.SpecialFolder.LocalApplicationData])
        {
            var sensitive = Environment.GetFolderPath(root);
            // GetFolderPath returns an empty string when a folder does not exist on this system,
            // and such entries are skipped.
            if (sensitive.Length > 0)
                Update.Guard.Require(!IsSameOrInside(path, sensitive), StringTable.LoadString62());
        }
        return path;
    }

    /// <summary>
    /// Any trailing separator is trimmed before one is appended, so C:\Data and C:\Data\ both give
    /// the prefix C:\Data\, and C:\Data\x then counts as inside.
    /// </summary>
    private static bool IsSameOrInside(string path, string sensitive)
        => Update.LauncherHome.Same(path, sensitive) ||
           // 只拒絕敏感目錄自身與其子孫，不能使用字串前綴吞掉 Program Files (x86)。
          path.StartsWith(Path.TrimEndingDirectorySeparator(sensitive) + Path.DirectorySeparatorChar,
                          StringComparison.OrdinalIgnoreCase);

    public static string SuggestedDirectory()
    {
        static bool UsableFixed(DriveInfo drive)
            => drive.DriveType == DriveType.Fixed &&
               drive.IsReady;
        static bool NotSystemDrive(DriveInfo drive)
            => !Update.LauncherHome.Same(drive.RootDirectory.FullName,
                                         Path.GetPathRoot(Environment.SystemDirectory));
        // Picks among ready fixed drives. Non-system drives come first, because true sorts ahead
        // under descending order, then the drive with the most free space. First throws if no
        // ready fixed drive exists.
        var drive = DriveInfo.GetDrives().Where(UsableFixed)
                             .OrderByDescending(NotSystemDrive)
                             .ThenByDescending(candidate => candidate.AvailableFreeSpace).First();
        return Path.Combine(drive.RootDirectory.FullName, StringTable.LoadString63(), StringTable.LoadString64());
    }

       // 重新安裝取得的是父目錄或 zero-root；必須在父目錄的 no-follow
       // 容器下建立保留原版本的新目錄，不能直接轉成替換目標。
    public static string NewInstallDirectory(string selected)
    {
        Update.Guard.Require(Path.IsPathFullyQualified(selected), StringTable.LoadString65());
        var parent = Path.GetFullPath(selected);
        Update.Guard.Require(Directory.Exists(parent), StringTable.LoadString66());
        // Tries the LoadString64 name first, then LoadString67 followed by 1 to 99, and validates
        // the first name that does not yet exist. Validate can still throw for that name. When all
        // 100 names are taken, IOException is thrown.
        for (var index = 0; index < 100; index++)
        {
            var candidate = Path.Combine(parent,
                            index == 0 ? StringTable.LoadString64() : StringTable.LoadString67() + index);
            if (!Path.Exists(candidate))
                return Validate(candidate);
        }
        throw new IOException(StringTable.LoadString68());
    }

    /// <summary>
    /// The inner Validate guarantees at least one component below the root, so GetDirectoryName is
    /// not null. For example, D:\Games\Old becomes D:\Games joined with the LoadString64 name, and
    /// that result is validated again.
    /// </summary>
    public static string DefaultBeside(string previous)
        => Validate(Path.Combine(Path.GetDirectoryName(Validate(previous))!, StringTable.LoadString64()));
}
