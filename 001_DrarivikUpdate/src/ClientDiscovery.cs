namespace Drarivik.Update;

/// <summary>
/// Finds and checks client folders without creating anything.
/// </summary>
public static class ClientDiscovery
{
    /// <summary>
    /// The trimmed full path of a fully qualified folder; no existing part of it may be a reparse
    /// point. A path that does not exist yet is accepted.
    /// </summary>
    public static string SafeDirectory(string path)
    {
        Guard.Require(!string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path), "folder path is not fully qualified");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        for (var cursor = full; cursor != null; cursor = Path.GetDirectoryName(cursor))
            if (Path.Exists(cursor))
                Guard.Require((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) == 0, "folder path passes through a reparse point");
        return full;
    }

    /// <summary>
    /// True only for a folder that holds the client's integrity anchors.
    /// </summary>
    public static bool Recognized(string root)
    {
        var full = SafeDirectory(root);
        return Directory.Exists(full) && File.Exists(Guard.Inside(full, "Dreamer.exe")) && File.Exists(Guard.Inside(full, "Runtime/Core.dll"));
    }
}
