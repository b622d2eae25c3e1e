/*
 * Shared fixtures for the tests: one RSA key pair with its public PEM, a clock fixed at type load,
 * signed client and launcher releases, fresh temporary folders, gzip, zip and sparse-delta
 * packages, and an in-memory HTTP handler. Releases are dated from Now so their windows bracket
 * the moment the tests run. Sign uses the same Key whose Pem the tests hand over as trust, so
 * verification passes unless a test alters one side. Origin logs every request before it answers
 * from its URL table, so tests can check which addresses were fetched and with what Range header.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Drarivik.Update;

namespace Program.Tests;

/// <summary>Keys, signed releases, folders and an HTTP origin answered in memory, shared by the tests.</summary>
static class Kit
{
    /// <summary>
    /// Generated once per test run; every manifest the tests sign uses it, and they verify against
    /// Pem exported from it.
    /// </summary>
    public static readonly RSA Key = RSA.Create(2048);
    public static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Captured once, so every window built from it (an hour back, ten days ahead) stays consistent
    /// for the whole run.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Upper-case hex SHA-256; blob names and the hashes inside releases use this same form.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// A seeded Random gives the same bytes for the same seed and length, so two calls with (1000,
    /// 1) hash equal.
    /// </summary>
    public static byte[] Bytes(int length, int seed) { var b = new byte[length]; new Random(seed).NextBytes(b); return b; }
    /// <summary>
    /// The same hash and length fill both hash and size pairs, with a null and a zero between them.
    /// </summary>
    public static UpdateFile Whole(string path, byte[] content) => new(path, FileKind.File, null, 0, Hash(content), content.Length, Hash(content), content.Length);

    /// <summary>A schema-2 client release, required now, listing the executable and the startup dependencies as runtime files.</summary>
    public static Release Client(long sequence, UpdateFile[] files, string channel = ReleaseCodec.Beta, string[]? runtime = null, UpdateFile? fullPde = null, string[]? install = null, UpdateFile[]? pdeDeltas = null) =>
        new(2, sequence, channel, "client", Now.AddHours(-1), Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(10), files, fullPde, "1.0." + sequence,
            ReleaseCodec.ClientPurpose, runtime ?? ["Dreamer.exe", .. StartupDependencies.Paths], install, pdeDeltas);

    /// <summary>A launcher release: one whole file and no runtime list, so schema 1.</summary>
    public static Release Launcher(long sequence, byte[] content, string channel = ReleaseCodec.Beta) =>
        new(1, sequence, channel, "launcher", Now.AddHours(-1), Now.AddHours(-1), Now.AddHours(-1), Now.AddDays(10), [Whole(LauncherHome.Filename, content)], Purpose: ReleaseCodec.LauncherPurpose);

    public static byte[] Sign(Release release) => ReleaseCodec.Sign(release, Key);

    public static string TempDir()
    {
        // A new GUID folder under the system temp path, so no two tests share or reuse a
        // directory.
        var path = Path.Combine(Path.GetTempPath(), "drarivik-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void Write(string root, string relative, byte[] content)
    {
        var path = Path.Combine(root, relative);
        // Creates the parent folders, so nested paths such as ".update-state/setup.json" can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
    }

    public static byte[] Gzip(byte[] content)
    {
        using var output = new MemoryStream();
        // The inner using closes the GZipStream before ToArray, which flushes the gzip trailer
        // into output.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(content);
        return output.ToArray();
    }

    /// <summary>A sparse delta package that rebuilds target from source, both whole 4096-byte chunks apart from the last.</summary>
    public static byte[] SparseDelta(byte[] source, byte[] target)
    {
        using var data = new MemoryStream();
        using var writer = new BinaryWriter(data);
        long chunks = 0, literal = 0;
        // Steps through target 4096 bytes at a time; the last chunk may be shorter.
        for (var offset = 0; offset < target.Length; offset += 4096)
        {
            var length = Math.Min(4096, target.Length - offset);
            // A chunk is left out only when source holds the whole range with equal bytes. For a
            // 10000-byte target over an 8192-byte source, the chunk at 8192 (1808 bytes) lies past
            // the source's end and is always written.
            if (offset + length <= source.Length && source.AsSpan(offset, length).SequenceEqual(target.AsSpan(offset, length))) continue;
            // Each changed chunk is stored as a ulong offset, a uint length and then the literal
            // bytes, in BinaryWriter's little-endian layout.
            writer.Write((ulong)offset); writer.Write((uint)length); writer.Write(target, offset, length);
            chunks++; literal += length;
        }
        // Flushes the writer before data.ToArray, so no buffered bytes are left out of the body.
        writer.Flush();
        using var zip = new MemoryStream();
        // leaveOpen keeps zip readable after the archive is disposed; disposing the archive writes
        // the zip's central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var index = archive.CreateEntry("dreamer-sparse-delta.v1").Open())
                JsonSerializer.Serialize(index, new Dictionary<string, object> { ["format"] = "dreamer-sparse-delta/v1", ["chunk_bytes"] = 4096, ["base_sha256"] = Hash(source), ["base_bytes"] = source.Length, ["target_sha256"] = Hash(target), ["target_bytes"] = target.Length, ["changed_chunks"] = chunks, ["literal_bytes"] = literal });
            using (var body = archive.CreateEntry("data").Open()) body.Write(data.ToArray());
        }
        return zip.ToArray();
    }

    /// <summary>A zip package holding one entry, as a mirror serves a blob.</summary>
    public static byte[] Package(string entry, byte[] content)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var stream = archive.CreateEntry(entry).Open()) stream.Write(content);
        return zip.ToArray();
    }
}

/// <summary>
/// Answers requests from a table of absolute URLs; honours "Range: bytes=N-" with 206, answers 404 for
/// anything unknown, and lets a test step in before the table.
/// </summary>
sealed class Origin : HttpMessageHandler
{
    /// <summary>
    /// Keyed by absolute URI, so a test must register the exact address the client will build.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>
    /// Locked in SendAsync because the client may send requests concurrently.
    /// </summary>
    public readonly List<HttpRequestMessage> Requests = new();
    public Func<HttpRequestMessage, HttpResponseMessage?>? Intercept;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests) Requests.Add(request);
        // The interceptor runs before the table and also sees unknown URLs; returning null hands
        // the request on to the table.
        if (Intercept?.Invoke(request) is { } answer) return Task.FromResult(answer);
        if (!Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // Only a single open-ended "bytes=N-" with N inside the body gets a 206. For a 5000-byte
        // body and bytes=2000-, the reply carries 3000 bytes and Content-Range 2000-4999/5000. Any
        // other range, or N at or past the end, gets the full 200.
        if (request.Headers.Range?.Ranges.SingleOrDefault() is { From: { } from, To: null } && from < body.Length)
        {
            var partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body, (int)from, body.Length - (int)from) };
            partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
            return Task.FromResult(partial);
        }
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
