namespace Downloads;

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Drarivik.Update;

/// <summary>
/// Open handles on folders, so on Windows none of them can be renamed or replaced while held.
/// </summary>
internal sealed class DirectoryHandles : IDisposable {
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    private readonly List<SafeFileHandle> handles = new();

    /// <summary>
    /// Holds the folder and each of its ancestors on Windows; elsewhere checks that it is an
    /// existing folder and no link.
    /// </summary>
    internal void EnsureDirectory(string path) {
        var full = Path.GetFullPath(path);
        if (!OperatingSystem.IsWindows()) {
            Guard.Require(Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0, "A held folder is missing or a link.");
            return;
        }
        var chain = new Stack<string>();
        for (var current = new DirectoryInfo(full); current is not null; current = current.Parent) chain.Push(current.FullName);
        foreach (var folder in chain) {
            // Backup semantics opens a folder; the reparse flag opens a link itself, not its target.
            var handle = CreateFile(folder, 0, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("A held folder could not be opened.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error())); }
            handles.Add(handle);
            Guard.Require((File.GetAttributes(folder) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) == FileAttributes.Directory, "A held folder is missing or a link.");
        }
    }

    /// <summary>
    /// Deletes the file only when it has exactly the given size and hash; a file that differs is
    /// left alone and false is returned.
    /// </summary>
    internal bool VerifyFileContent(string path, string sha256, long bytes, CancellationToken cancellationToken) {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan)) {
            if (stream.Length != bytes || StreamHasher.ComputeSha256(stream, null, cancellationToken) != sha256) return false;
        }
        File.Delete(path);
        return true;
    }

    public void Dispose() { foreach (var handle in handles) handle.Dispose(); handles.Clear(); }
}
