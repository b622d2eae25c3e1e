/*
 * Decides which files of an installation belong to an authenticated release and protects them.
 * Validate checks the release's runtime list: shape, size bounds, required anchors and the
 * startup-dependency set. CheckUnexpectedFiles then rejects managed-looking files on disk that the
 * release does not list. RuntimeFileLease runs that scan, opens each listed runtime file and
 * plugin DLL, and checks its size and hash against the manifest while holding the handle.
 * SparseDelta rebuilds one file from an installed base and a zip delta, verifying both inputs and
 * the result.
 */
using Downloads;
using System.IO.Compression;
using System.Text.Json;

namespace Drarivik.Update;
public static class RuntimeIntegrity {
    /// <summary>
    /// Validate applies this 256 MiB cap to both the target size and the downloaded blob size of
    /// each runtime file.
    /// </summary>
    public const long MaximumFileBytes = 256L * 1024 * 1024;
    /// <summary>
    /// The match is exact, so "Stable" or any other channel throws.
    /// </summary>
    public static string ManifestName(string channel, bool preload) => channel switch {
        "stable" => preload ? "stable.preload.json" : "stable.json",
        "beta" => preload ? "beta.preload.json" : "beta.json",
        _ => throw new InvalidDataException("Unknown release channel.")
    };
    // Authenticated payloads must stay inside the release; machine-local data never may.
    public static bool IsRuntimePath(string path) {
        Guard.Relative(path);
        // The UserData/ and plugins/ prefixes are excluded case-insensitively whatever the
        // extension, so "plugins/a.dll" is false while "Runtime/x.DLL" is true.
        return !path.StartsWith("UserData/", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("plugins/", StringComparison.OrdinalIgnoreCase)
            && (path == "Dreamer.exe" || StartupDependencies.Allowed(path) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Uses an ordinal, case-sensitive match, and returns false when the release has no runtime
    /// list.
    /// </summary>
    public static bool Managed(Release release, string path) => release.RuntimeFiles?.Contains(path, StringComparer.Ordinal) == true;
    // Release files are authoritative; unlisted top-level managed additions are not.
    public static void Validate(Release release) {
        // A missing list skips every check below, but only for schema 1.
        if (release.RuntimeFiles is null) { Guard.Require(release.Schema == 1, "Only schema 1 releases omit the runtime-file list."); return; }
        bool modern = release.Schema is >= 2 and <= 3;
        // A listed runtime set requires schema 2 or 3, a Full release, and between 1 and 120
        // entries.
        Guard.Require(modern && release.Purpose == ReleasePurpose.Full && release.RuntimeFiles.Length is > 0 and <= 120, "A runtime set needs an explicit, bounded full-release preload.");
        // Case-insensitive, so "Runtime/Core.dll" and "runtime/core.dll" count as a duplicate.
        HashSet<string> listed = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in release.RuntimeFiles) {
            Guard.Require(IsRuntimePath(path) && listed.Add(path), "The runtime file list is malformed.");
            // Matching here is ordinal, and SingleOrDefault throws if Files holds the same path
            // twice.
            UpdateFile? file = release.Files.SingleOrDefault(b => b.Path == path);
            // Each runtime file must be a whole object with no delta base, and with target and
            // blob sizes from 1 byte to the cap.
            Guard.Require(file is not null && file.Kind is FileKind.File or FileKind.Gzip && file.BaseSha256 is null && file.BaseBytes == 0 && file.TargetBytes is > 0 and <= MaximumFileBytes && file.BlobBytes is > 0 and <= MaximumFileBytes, "A runtime file must be one complete bounded object.");
        }
        Guard.Require(listed.Contains("Dreamer.exe") && listed.Contains("Runtime/Core.dll"), "Runtime files omitted a protected integrity anchor.");
        // Runs after the per-file checks, so both layers must pass.
        StartupDependencies.Validate(release);
    }
    public static void CheckUnexpectedFiles(string root, Release release) {
        if (release.RuntimeFiles is null) return;
        HashSet<string> authenticated = release.Files.Select(b => b.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Scans the parent folder of every runtime file and every plugins/ file, plus the root
        // (""), deduplicated case-insensitively; "Runtime/Core.dll" yields "Runtime" and
        // "Dreamer.exe" yields "".
        foreach (string directory in release.RuntimeFiles.Concat(release.Files.Where(a => a.Path.StartsWith("plugins/", StringComparison.Ordinal)).Select(a => a.Path)).Select(a => Path.GetDirectoryName(a)?.Replace('\\', '/') ?? "").Append("").Distinct(StringComparer.OrdinalIgnoreCase)) {
            string folder = directory.Length == 0 ? Path.GetFullPath(root) : Guard.Inside(root, directory);
            if (!Directory.Exists(folder)) continue;
            // Directories are enumerated too, so a folder named like "x.dll" fails the File.Exists
            // test below.
            foreach (string path in Directory.EnumerateFileSystemEntries(folder)) {
                string name = Path.GetFileName(path);
                bool managed = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".optimized.dll", StringComparison.OrdinalIgnoreCase)
                    || (directory.Equals("plugins", StringComparison.OrdinalIgnoreCase) && (name.EndsWith(".dreamerplugin", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".plugin", StringComparison.OrdinalIgnoreCase)));
                // Names without a managed extension, such as .exe, are left alone here.
                if (!managed) continue;
                string relative = directory.Length == 0 ? name : directory + "/" + name;
                Guard.Inside(root, relative);
                // Any path in Files passes, not only runtime files, and the lookup ignores case.
                if (!authenticated.Contains(relative) || !File.Exists(path)) throw new UnapprovedRuntimeException(relative);
            }
        }
    }
}
/// <summary>
/// Keeps read handles to the release's runtime files and plugin DLLs open while it lives;
/// FileShare.Read lets others read them but not write or delete them. Dispose releases them all.
/// </summary>
public sealed class RuntimeFileLease : IDisposable {
    private readonly List<FileStream> handles = new();
    public RuntimeFileLease(string root, Release release) : this(root, release, CancellationToken.None) { }
    // One authenticated snapshot is pinned until startup completes.
    public RuntimeFileLease(string root, Release release, CancellationToken cancellationToken) {
        try {
            cancellationToken.ThrowIfCancellationRequested();
            // The unexpected-file scan runs first, so no handle is opened for a folder holding
            // unlisted managed files.
            RuntimeIntegrity.CheckUnexpectedFiles(root, release);
            foreach (UpdateFile file in release.Files.Where(a => RuntimeIntegrity.Managed(release, a.Path) || (a.Path.StartsWith("plugins/", StringComparison.Ordinal) && a.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))) {
                cancellationToken.ThrowIfCancellationRequested();
                FileStream stream = new(Guard.Inside(root, file.Path), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
                // The handle is recorded before hashing, so a failed check still closes it through
                // Dispose.
                handles.Add(stream);
                // Pinning happens before authentication, closing replacement races.
                Guard.Require(stream.Length == file.TargetBytes && StreamHasher.ComputeSha256(stream, null, cancellationToken) == file.TargetSha256, "Changed before it could be protected: " + file.Path);
            }
        } catch {
            // Any failure, cancellation included, closes every handle opened so far before
            // rethrowing.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Clearing the list makes a second Dispose a no-op.
    /// </summary>
    public void Dispose() { foreach (FileStream stream in handles) stream.Dispose(); handles.Clear(); }
}
// Applies a strict sparse delta with one authenticated source and target file.
public static class SparseDelta {
    /// <summary>
    /// The delta index must declare this same chunk size.
    /// </summary>
    private const int BufferBytes = 4096;
    // Copy the source, then write each provided replacement chunk.
    public static void Apply(string original, string archive, string output, UpdateFile expected, Action<double>? progress = null) {
        // A manifest entry without a base hash cannot be applied as a delta.
        Guard.Require(expected.BaseSha256 is not null && Guard.Matches(original, expected.BaseSha256, expected.BaseBytes), "The installed file differs from the delta base.");
        Guard.Require(Guard.Matches(archive, expected.BlobSha256, expected.BlobBytes), "The downloaded delta does not match the accepted snapshot.");
        using ZipArchive zip = ZipFile.OpenRead(archive);
        // The zip must hold exactly two entries: the index and "data".
        Guard.Require(zip.Entries.Count == 2 && zip.Entries.Count(b => b.FullName == "dreamer-sparse-delta.v1") == 1 && zip.Entries.Count(a => a.FullName == "data") == 1, "The delta package has an unexpected shape.");
        ZipArchiveEntry index = zip.GetEntry("dreamer-sparse-delta.v1")!;
        // The index may be at most 16 KiB before it is parsed.
        Guard.Require(index.Length <= 16 << 10, "The delta index is too large.");
        using JsonDocument document = JsonDocument.Parse(index.Open());
        JsonElement m = document.RootElement;
        // GetProperty throws on a missing name, and GetString or GetInt64 throws on a wrong value
        // kind.
        string String(string name) => m.GetProperty(name).GetString()!;
        long Number(string name) => m.GetProperty(name).GetInt64();
        Guard.Require(String("format") == "dreamer-sparse-delta/v1" && Number("chunk_bytes") == BufferBytes && String("base_sha256") == expected.BaseSha256 && Number("base_bytes") == expected.BaseBytes && String("target_sha256") == expected.TargetSha256 && Number("target_bytes") == expected.TargetBytes, "The delta identity is invalid.");
        long chunks = Number("changed_chunks"), literal = Number("literal_bytes");
        // Chunks are capped at ceil(target/4096), so 10000 target bytes allow 3; each chunk is a
        // 12-byte header (8-byte offset, 4-byte length) plus its payload.
        Guard.Require(chunks is >= 0 && chunks <= (expected.TargetBytes + BufferBytes - 1) / BufferBytes && literal is >= 0 && literal <= expected.TargetBytes && zip.GetEntry("data")!.Length == chunks * 12 + literal, "The delta body has an invalid shape.");
        using FileStream source = new(original, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew fails if the output file already exists.
        using (FileStream target = new(output, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
            byte[] copied = new byte[StreamHasher.BufferBytes];
            for (int read; (read = source.Read(copied)) > 0; ) {
                target.Write(copied, 0, read);
                // The base copy fills 0–70% of the progress range.
                progress?.Invoke(0.70 * source.Position / Math.Max(1, source.Length));
            }
            // Truncates a longer base or zero-extends a shorter one to the target size.
            target.SetLength(expected.TargetBytes);
            using BinaryReader reader = new(zip.GetEntry("data")!.Open());
            // Starting at -4096 admits offset 0 first, and offsets must then strictly increase.
            long previous = -BufferBytes, replaced = 0;
            for (long i = 0; i < chunks; i++) {
                ulong offset = reader.ReadUInt64();
                uint length = reader.ReadUInt32();
                // Chunks sit on 4096-byte boundaries, and only the last may be short: with 10000
                // target bytes, offset 8192 must have length 1808.
                Guard.Require(offset < (ulong)expected.TargetBytes && offset <= long.MaxValue && (long)offset > previous && offset % BufferBytes == 0 && length == Math.Min(BufferBytes, expected.TargetBytes - (long)offset), "A changed chunk is invalid.");
                byte[] payload = reader.ReadBytes((int)length);
                Guard.Require(payload.Length == length, "A changed chunk was truncated.");
                target.Position = (long)offset; target.Write(payload);
                previous = (long)offset; replaced += length;
                // Chunk writing fills 70–90%, reported on the first chunk and every 256th after
                // it.
                if (i % 256 == 0) progress?.Invoke(0.70 + (0.20 * (i + 1) / Math.Max(1, chunks)));
            }
            // The chunk lengths must add up to literal_bytes, and nothing may follow the last
            // chunk.
            Guard.Require(replaced == literal && reader.BaseStream.ReadByte() == -1, "The delta contains unindexed data.");
            // Flushes to disk before the output is re-read for its hash.
            target.Flush(true);
        }
        // Only a rebuilt file whose full hash and size match the manifest is accepted; this check
        // fills 90–100%.
        Guard.Require(Guard.Matches(output, expected.TargetSha256, expected.TargetBytes, (b, a) => progress?.Invoke(0.90 + (0.10 * b / Math.Max(1, a)))), "The rebuilt file did not match the manifest.");
    }
}
/// <summary>
/// Fixed set of startup dependency paths; a release lists either none of them or all of them.
/// </summary>
public static class StartupDependencies {
    private static readonly string[] paths = {
        // Compared by name, not device or inode.
        "Runtime/Core.dll", "Runtime/Core.json", "Runtime/Launcher.dll", "Runtime/Launcher.json", "Runtime/resources.dll", "Runtime/resources.json", "Runtime/vrchat_launcher.dll", "Runtime/System.Diagnostics.EventLog.dll", "Runtime/System.Diagnostics.EventLog.json", "Runtime/System.Management.dll", "Runtime/System.Management.json", "Runtime/Microsoft.Win32.Registry.dll", "Runtime/Microsoft.Win32.Registry.json",
        "Runtime/System.IO.Packaging.dll", "Runtime/System.IO.Packaging.json", "Runtime/Microsoft.AspNetCore.JsonPatch.dll", "Runtime/Microsoft.AspNetCore.JsonPatch.json", "Runtime/Microsoft.DiaSymReader.Native.amd64.dll", "Runtime/Microsoft.Extensions.DependencyInjection.dll", "Runtime/Microsoft.Extensions.DependencyInjection.json", "Runtime/Microsoft.Extensions.DependencyInjection.Abstractions.dll", "Runtime/Microsoft.Extensions.DependencyInjection.Abstractions.json", "Runtime/Microsoft.Extensions.Options.dll", "Runtime/Microsoft.Extensions.Options.json", "Runtime/Microsoft.Extensions.Primitives.dll", "Runtime/Microsoft.Extensions.Primitives.json", "Runtime/Microsoft.Win32.SystemEvents.dll"
    };
    public static IReadOnlyList<string> Paths { get; } = Array.AsReadOnly(paths);
    /// <summary>
    /// Exact, case-sensitive match against the fixed list.
    /// </summary>
    public static bool Allowed(string path) => Array.IndexOf(paths, path) >= 0;
    public static void Validate(Release release) {
        if (release.RuntimeFiles is null) return;
        HashSet<string> subset = release.RuntimeFiles.Where(Allowed).ToHashSet(StringComparer.Ordinal);
        // The subset holds only listed paths, so SetEquals means every one of them is present.
        Guard.Require(subset.Count == 0 || subset.SetEquals(paths), "Startup dependencies must be omitted or have the exact protected identity and shape.");
    }
}
