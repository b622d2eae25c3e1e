/*
 * Checks that a staged install still matches its signed releases while the target directory and
 * its update state are locked, then marks leftover content blobs whose bytes match their signed
 * hash for deletion. The locks, the client lease and the open read streams go into one list, which
 * is released in reverse order when the method ends, so the checked files stay open through every
 * later step. Leftover blobs are gathered by content hash from the depot and launcher blob
 * directories; if there are none, the method succeeds at once. A recoverable failure becomes a
 * false result instead of an exception.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using Drarivik.Setup;
using Drarivik.Update;
using Microsoft.Win32.SafeHandles;

namespace Installer;

/// <summary>
/// Verifies a staged install against the signed envelopes while the target and its
/// update state are held, then checks local content survivors.
/// </summary>
internal static class InstallVerifier
{
    /// <summary>
    /// Win32 access, share, creation and attribute values passed to CreateFileW or tested against
    /// GetFileInformationByHandle results.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint Delete = 0x00010000;
    private const uint FileShareRead = 0x00000001;
    private const uint OpenExisting = 3;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeReparsePoint = 0x00000400;
    /// <summary>
    /// Index of FileDispositionInfo in FILE_INFO_BY_HANDLE_CLASS, used to mark an open file for
    /// deletion.
    /// </summary>
    private const int FileDispositionInfo = 4;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref int information, uint size);

    /// <summary>
    /// Returns true when no leftover blob exists or every one matched and was marked. It returns
    /// false when a blob mismatches or a recoverable exception occurs.
    /// </summary>
    internal static bool VerifyStagedInstall(string target, SetupCatalog catalog, SetupTrust trust)
    {
        var held = new List<IDisposable>();
        string state;
        List<(string Path, string Sha256, long Bytes)> candidates;
        try
        {
            Guard.Require(OperatingSystem.IsWindows(), "setup install is supported on Windows");
            held.Add(new DirectoryChainLock(target));
            held.Add(new ClientLease(target, installing: true));
            state = Guard.Inside(target, ".update-state");
            held.Add(new DirectoryChainLock(state));
            // Foreign ownership and leftovers from an earlier setup stop the run before any file
            // is opened or deleted.
            Guard.Require(!Path.Exists(Guard.Inside(state, "own.json")),
                "setup cannot install beside foreign update ownership");
            foreach (var leftover in new[] { ".setup", ".setup-pause" })
            {
                Guard.Require(!Path.Exists(Guard.Inside(state, leftover)),
                    "setup state must be cleaned before a new installation");
            }
            // Verifies the raw envelopes again rather than using the releases already decoded in
            // the catalog, so every later check uses data verified under the locks.
            var verified = SetupCatalog.Verify(
                catalog.CurrentEnvelope, catalog.InstallEnvelope, catalog.LauncherEnvelope, trust);
            // The default channel keeps its current record under a plain name; other channels use
            // a channel-specific name.
            ReleaseStore.CheckNotRollback(target,
                trust.Channel == LauncherHome.DefaultChannel ? LauncherHome.CurrentName : LauncherHome.ChannelCurrentName(trust.Channel),
                verified.CurrentEnvelope, trust);
            ReleaseStore.CheckNotRollback(target, LauncherHome.FloorName(trust.Channel), verified.LauncherEnvelope, trust);
            candidates = new List<(string Path, string Sha256, long Bytes)>();
            AddCandidates("depot-blobs", verified.Install.Files);
            AddCandidates("launcher-file-blobs", verified.Launcher.Files);

            if (candidates.Count == 0)
            {
                return true;
            }

            RuntimeIntegrity.CheckUnexpectedFiles(target, verified.Install);
            // Every install file and the launcher are checked before any blob is touched, so a
            // changed install fails before leftovers are deleted.
            foreach (var file in verified.Install.Files)
            {
                RejectChangedOrLinked(Guard.Inside(target, file.Path), file.TargetSha256, file.TargetBytes);
            }
            // Single throws InvalidOperationException unless the launcher manifest lists exactly
            // one file, and Recoverable turns that into false.
            var launcherFile = verified.Launcher.Files.Single();
            RejectChangedOrLinked(LauncherHome.Target(target), launcherFile.TargetSha256, launcherFile.TargetBytes);

            // One failing blob does not stop the loop; the remaining blobs are still checked and
            // marked, and only the result becomes false.
            var published = true;
            foreach (var candidate in candidates)
            {
                try
                {
                    if (!TryPrepareBlob(candidate.Path, candidate.Sha256, candidate.Bytes)) { published = false; }
                }
                catch (Exception c) when (Recoverable(c)) { published = false; }
            }
            return published;
        }
        catch (Exception e) when (Recoverable(e))
        {
            return false;
        }
        finally
        {
            // Release runs in reverse order of acquisition: open streams and blob directory locks
            // first, the target lock last.
            foreach (var item in held.AsEnumerable().Reverse())
            {
                item.Dispose();
            }
        }

        void AddCandidates(string name, IEnumerable<UpdateFile> manifestFiles)
        {
            var directory = Guard.Inside(state, name);
            if (!Directory.Exists(directory)) { return; }
            // Each blob directory is locked before its files are looked up and opened.
            held.Add(new DirectoryChainLock(directory));
            // A depot manifest may deliberately repeat the same ordinary content in more
            // than one place. Its length and hash determine the file that update reads.
            foreach (var group in manifestFiles.GroupBy(file => file.BlobSha256))
            {
                var representative = group.First();
                Guard.Require(
                    group.All(value => value.BlobBytes == representative.BlobBytes),
                    "a content key has signed size variants");
                var path = Guard.Inside(directory, representative.BlobSha256 + ".blob");
                if (File.Exists(path))
                {
                    candidates.Add((path, representative.BlobSha256, representative.BlobBytes));
                }
            }
        }

        void RejectChangedOrLinked(string path, string sha256, long bytes)
        {
            // Opened with read sharing only and kept in held until the method ends, so the file
            // cannot be rewritten after this hash check.
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            held.Add(file);
            // ToHexString produces uppercase hex and the comparison is case-sensitive, so the
            // signed hash must be uppercase to match.
            Guard.Require(file.Length == bytes && Convert.ToHexString(SHA256.HashData(file)) == sha256,
                "setup candidate is no longer its signed file");
        }
    }

    /// <summary>
    /// Exception types treated as an ordinary verification failure; any other type escapes
    /// VerifyStagedInstall.
    /// </summary>
    private static bool Recoverable(Exception e) => e is IOException or UnauthorizedAccessException or
        InvalidDataException or JsonException or CryptographicException or FormatException or
        ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException or
        KeyNotFoundException;

    private static bool TryPrepareBlob(string path, string sha256, long bytes)
    {
        // Only read sharing: delete and write sharing are denied while this identity and
        // complete stream are checked.
        using var handle = CreateFile(path, GenericRead | Delete, FileShareRead, IntPtr.Zero,
            OpenExisting, FileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        if (!GetFileInformationByHandle(handle, out var info))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // FileFlagOpenReparsePoint opens a reparse point itself rather than its target, so its
        // attribute shows up here; only a single-link plain file passes.
        Guard.Require(
            (info.Attributes & (FileAttributeReparsePoint | FileAttributeDirectory)) == 0 &&
            info.Links == 1, "local content survivor is not a plain file");
        using var content = new FileStream(handle, FileAccess.Read);
        // A mismatching blob is left in place and reported as false, not thrown.
        if (content.Length != bytes || Convert.ToHexString(SHA256.HashData(content)) != sha256)
        {
            return false;
        }
        // Sets DeleteFile in FILE_DISPOSITION_INFO, so the file is removed once its handles close,
        // which for this handle is at the end of this method.
        var disposition = 1;
        if (!SetFileInformationByHandle(handle, FileDispositionInfo, ref disposition, 4))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return true;
    }

    /// <summary>
    /// Field order matches the Win32 BY_HANDLE_FILE_INFORMATION structure that the call fills in;
    /// Links is the file's hard link count.
    /// </summary>
    private struct ByHandleFileInformation
    {
        public uint Attributes;
        public FILETIME Creation;
        public FILETIME Access;
        public FILETIME Write;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
}
