/*
 * Opens a file below a root for shared reading and caches its SHA-256 hash. Before and after
 * hashing, it checks that the stream length has not changed since open. On Windows it also checks
 * that the open handle, and a fresh open of the same path, both report the volume, file index and
 * size captured at open. Open moves ownership of the stream and the parent-directory handles into
 * the instance only after the constructor's first check passes. NativeFileApi opens without
 * following reparse points and rejects directories and reparse points.
 */
using System;
using System.Runtime.InteropServices;
using App.Text;
using Drarivik.Update;

namespace Downloads
{
  /// <summary>A source file whose bytes and path stay bound to one open handle and its Win32 identity.</summary>
  internal sealed class HashedFile : System.IDisposable
  {
    /// <summary>
    /// 16L &lt;&lt; 30 is 17,179,869,184 bytes, the largest file ComputeHash accepts.
    /// </summary>
    internal const long MaximumBytes = 16L << 30;
    private readonly string root;
    private readonly string relative;
    private readonly System.Action<long, long>? progress;
    private readonly DirectoryHandles? ancestry;
    private readonly System.IO.FileStream stream;
    private readonly NativeFileApi.FileIdentity? identity;
    /// <summary>
    /// Stays null until a hash pass completes, after which later calls return it without rehashing.
    /// </summary>
    private string? sha256;

    internal long Bytes { get; }
    internal long BytesHashed { get; private set; }
    internal int HashPasses { get; private set; }

    private HashedFile(string root,
                       string relative,
                       System.Action<long, long>? progress,
                       DirectoryHandles? ancestry,
                       System.IO.FileStream stream)
    {
      this.root = root;
      this.relative = relative;
      this.progress = progress;
      this.ancestry = ancestry;
      this.stream = stream;
      // VerifyUnchanged compares stream.Length against this snapshot, so any growth or truncation
      // after open fails the check.
      Bytes = stream.Length;
      // Off Windows the identity is null, so VerifyUnchanged checks only the length there.
      identity = OperatingSystem.IsWindows()
                   ? NativeFileApi.ReadFileIdentity(stream.SafeFileHandle)
                   : null;
      // Checking at once rejects a path that was swapped between opening the stream and building
      // the instance.
      VerifyUnchanged();
    }

    /// <summary>Open an ordinary file entry below the root, or null when it does not exist.</summary>
    internal static HashedFile? Open(string root,
                                     string relative,
                                     System.Action<long, long>? progress = null)
    {
      string full = Guard.Inside(root, relative);
      // A directory is rejected here because the File.Exists probe below would return false for it
      // and yield null.
      Guard.Require(!System.IO.Directory.Exists(full),
                    StringTable.TextEntry132());
      if (!System.IO.File.Exists(full)) return null;

      DirectoryHandles? ancestry = null;
      System.IO.FileStream? stream = null;
      try
      {
        if (OperatingSystem.IsWindows())
        {
          ancestry = new DirectoryHandles();
          // The parent directory handles are kept for the instance's lifetime and released in
          // Dispose.
          ancestry.EnsureDirectory(System.IO.Path.GetDirectoryName(full)!);
        }

        // Re-resolve after acquisition; the earlier probe was never authority.
        full = Guard.Inside(root, relative);
        stream = NativeFileApi.OpenSharedRead(full);

        var observed = new HashedFile(root, relative, progress, ancestry, stream);
        // Clearing the locals hands ownership to the instance, so the finally block disposes
        // nothing. If the constructor throws, they stay set and are disposed.
        stream = null;
        ancestry = null;
        return observed;
      }
      finally
      {
        stream?.Dispose();
        ancestry?.Dispose();
      }
    }

    /// <summary>Character-for-character match also rejects case-insensitive aliases.</summary>
    internal bool MatchesHash(string expected, long expectedBytes,
                              System.Threading.CancellationToken ct = default)
      => Bytes == expectedBytes
         && ComputeHash(MaximumBytes, ct) == expected;

    /// <summary>
    /// maximumBytes must lie between 0 and MaximumBytes and be at least Bytes; for example, a
    /// 20-byte file with maximumBytes 10 fails. A cached hash is returned only after re-verifying,
    /// and HashPasses counts only real hashing passes.
    /// </summary>
    internal string ComputeHash(long maximumBytes,
                                System.Threading.CancellationToken ct = default)
    {
      Guard.Require(maximumBytes >= 0 && maximumBytes <= MaximumBytes
                    && Bytes <= maximumBytes, StringTable.TextEntry133());
      ct.ThrowIfCancellationRequested();
      VerifyUnchanged();
      if (sha256 is not null) return sha256;

      // Rewinding makes the hash cover the whole file even if the stream was read earlier.
      stream.Position = 0;
      string hash = StreamHasher.ComputeSha256(stream, Progress, ct);

      // The second check catches a change made during hashing before the result is cached.
      VerifyUnchanged();
      sha256 = hash;
      HashPasses++;
      return sha256;
    }

    /// <summary>Verify the open handle and its current path bind to one Win32 identity.</summary>
    internal void VerifyUnchanged()
    {
      Guard.Require(stream.Length == Bytes, StringTable.TextEntry134());
      string full = Guard.Inside(root, relative);

      if (identity is { } expected)
      {
        Guard.Require(NativeFileApi.ReadFileIdentity(stream.SafeFileHandle) == expected, StringTable.TextEntry135());
        // Reopening by name catches a rename or replacement of the path, which the existing handle
        // cannot show because it still refers to the original file.
        using var current = NativeFileApi.OpenSharedRead(full);
        Guard.Require(NativeFileApi.ReadFileIdentity(current.SafeFileHandle) == expected, StringTable.TextEntry136());
      }
    }

    public void Dispose()
    {
      stream.Dispose();
      ancestry?.Dispose();
    }

    /// <summary>
    /// BytesHashed records progress even when no callback was supplied.
    /// </summary>
    private void Progress(long done, long total)
    {
      BytesHashed = done;
      progress?.Invoke(done, total);
    }

    private static class NativeFileApi
    {
      private const uint GenericRead = 0x80000000;
      private const uint ShareRead = 0x00000001;
      private const uint OpenExisting = 3;
      private const uint SequentialScan = 0x08000000;
      /// <summary>
      /// This flag opens a reparse point itself rather than its target, so ReadFileIdentity sees
      /// the reparse attribute and rejects it.
      /// </summary>
      private const uint OpenReparse = 0x00200000;
      private const uint DirectoryAttribute = 0x00000010;
      private const uint ReparseAttribute = 0x00000400;

      [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
      private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);

      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        out NativeFileInfo information);

      /// <summary>Open one ordinary file for shared reading, then reject reparse points and directories.</summary>
      internal static System.IO.FileStream OpenSharedRead(string path)
      {
        // Off Windows this opens a plain stream with no reparse or directory check.
        if (!OperatingSystem.IsWindows())
          return new System.IO.FileStream(path, System.IO.FileMode.Open,
                                          System.IO.FileAccess.Read,
                                          System.IO.FileShare.Read);

        var handle = CreateFile(path, GenericRead, ShareRead, IntPtr.Zero,
                                OpenExisting, SequentialScan | OpenReparse, IntPtr.Zero);
        if (handle.IsInvalid)
        {
          // The error code is read before Dispose so the cleanup call cannot overwrite it.
          int error = Marshal.GetLastWin32Error();
          handle.Dispose();
          throw new System.IO.IOException(
            StringTable.TextEntry634(),
            new System.ComponentModel.Win32Exception(error));
        }

        try
        {
          // This call runs only for its attribute check and its result is discarded. If it throws,
          // the raw handle is closed below.
          ReadFileIdentity(handle);
          return new System.IO.FileStream(handle, System.IO.FileAccess.Read);
        }
        catch
        {
          handle.Dispose();
          throw;
        }
      }

      internal static FileIdentity ReadFileIdentity(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
      {
        if (!GetFileInformationByHandle(handle, out var information))
          throw new System.IO.IOException(
            StringTable.TextEntry635(),
            new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

        Guard.Require((information.Attributes & (ReparseAttribute | DirectoryAttribute)) == 0,
                      StringTable.TextEntry636());
        return new FileIdentity(information.Volume,
                                (ulong)information.IndexHigh << 32 | information.IndexLow,
                                (ulong)information.SizeHigh << 32 | information.SizeLow);
      }

      internal readonly record struct FileIdentity(uint Volume, ulong Index, ulong Bytes);

      /// <summary>
      /// The field order follows the Win32 BY_HANDLE_FILE_INFORMATION layout, so reordering the
      /// fields breaks the marshalling.
      /// </summary>
      private struct NativeFileInfo
      {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
      }
    }
  }
}
