/*
 * Checks, signs and verifies a manifest that splits one large blob into hashed, contiguous parts,
 * then rebuilds that blob from its parts in a cache directory. Verify checks an RSA-PSS signature
 * over the base64 payload before it parses and validates the manifest. Sign runs the same Validate
 * before building the envelope, so both sides apply one set of rules. Assemble validates again and
 * walks the parts in order over one staging file, reusing cached bytes whose hash still matches
 * and fetching the rest. The staging file is moved to its final name only after the whole blob's
 * hash and size match.
 */
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;

namespace Drarivik.Update;

public sealed record MultipartManifest(string Schema, string Channel, string BlobSha256, long BlobBytes, BlobPart[] Parts, TransportMirror[] Mirrors);
public static class MultipartCodec
{
    /// <summary>
    /// Upper bound on the size of a single part; Validate rejects any larger part.
    /// </summary>
    public const long PartBytes = 98_000_000L;
    public static void Validate(MultipartManifest m, string channel)
    {
        Guard.Require(m.Schema == "kcu-multipart-v1" && m.Channel == channel && (channel is "stable" or "dev") && ReleaseCodec.IsHash(m.BlobSha256) && m.BlobBytes is > 0 and <= 17_179_869_184 && m.Parts is { Length: > 0 and <= 256 } && m.Mirrors is { Length: <= 256 }, "Invalid multipart update metadata.");
        // next is where the following part must start, so the parts must cover the blob with no
        // gap or overlap. For a 150,000,000-byte blob, parts (0, 98,000,000) and (98,000,000,
        // 52,000,000) pass, and next ends equal to BlobBytes.
        long next = 0;
        // Bytes is checked against BlobBytes - next before it is added, so next never passes the
        // blob size and the sum cannot overflow.
        foreach (var part in m.Parts) { Guard.Require(part.Offset == next && part.Bytes is > 0 and <= PartBytes && part.Bytes <= m.BlobBytes - next && ReleaseCodec.IsHash(part.Sha256), "Invalid multipart boundary."); next += part.Bytes; }
        Guard.Require(next == m.BlobBytes, "Invalid multipart extent.");
        var now = DateTimeOffset.UtcNow;
        // The mirrors are checked under the transport rules by wrapping them in a policy with a
        // one-day window starting now; that window and the other fields are built here, not read
        // from the manifest.
        TransportCodec.Validate(new TransportPolicy(ReleaseCodec.TransportSchema, 1, channel, now, now.AddDays(1), "normal", m.Mirrors, null, null), channel);
        // Each mirror must name one of the parts by both hash and size.
        Guard.Require(m.Mirrors.All(b => b.Entry == b.BlobSha256 + StringTable.TextEntry91() && m.Parts.Any(p => p.Sha256 == b.BlobSha256 && p.Bytes == b.BlobBytes)), "Invalid multipart mirror binding.");
        // One part hash may appear at several offsets, but every occurrence must declare the same
        // size.
        foreach (var group in m.Parts.GroupBy(b => b.Sha256)) Guard.Require(group.Select(b => b.Bytes).Distinct().Count() == 1, "Repeated multipart identity has inconsistent bytes.");
    }
    public static MultipartManifest Verify(byte[] raw, string pem, string channel, UpdateFile target)
    {
        Guard.Require(raw.Length <= 262_144, "Multipart signature exceeds limit.");
        var envelope = JsonSerializer.Deserialize<Envelope>(raw, ReleaseCodec.Json) ?? throw new InvalidDataException("Invalid multipart envelope.");
        // The signature covers these exact payload bytes, and it is verified before the manifest
        // JSON inside them is parsed.
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = RSA.Create(); key.ImportFromPem(pem);
        // A key under 2048 bits fails here the same way a bad signature does.
        Guard.Require(key.KeySize >= 2048 && key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "Multipart signature failed.");
        var manifest = JsonSerializer.Deserialize<MultipartManifest>(payload, ReleaseCodec.Json) ?? throw new InvalidDataException("Invalid multipart payload.");
        Validate(manifest, channel);
        // Binds the manifest to the caller's expected target, so a validly signed manifest for
        // another blob is rejected.
        Guard.Require(manifest.BlobSha256 == target.BlobSha256 && manifest.BlobBytes == target.BlobBytes, "Multipart manifest targets a different artifact.");
        return manifest;
    }
    public static byte[] Sign(MultipartManifest m, RSA key) { Validate(m, m.Channel); var p = JsonSerializer.SerializeToUtf8Bytes(m, ReleaseCodec.Json); return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(p), Convert.ToBase64String(key.SignData(p, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))), ReleaseCodec.Json); }
}
public static class MultipartAssembler
{
    /// <summary>
    /// Turns a part's local byte count into a position in the whole blob. A report of 1,000 for the
    /// part at offset 98,000,000 becomes (98,001,000, BlobBytes).
    /// </summary>
    sealed class OffsetProgress(IProgress<(long, long)> target, long offset, long total) : IProgress<(long, long)> { public void Report((long, long) p) => target.Report((offset + p.Item1, total)); }
    public static async Task<string> Assemble(MultipartManifest manifest, string cache, Func<BlobPart, IProgress<(long, long)>?, CancellationToken, Task<string>> fetch, IProgress<(long, long)>? progress, CancellationToken ct, Action<string, BlobPart>? consumed = null)
    {
        MultipartCodec.Validate(manifest, manifest.Channel);
        Directory.CreateDirectory(cache);
        var final = Guard.Inside(cache, manifest.BlobSha256 + StringTable.TextEntry91());
        // A final file that already matches is returned without opening staging.
        if (Guard.Matches(final, manifest.BlobSha256, manifest.BlobBytes, null)) return final;
        var staging = Guard.Inside(cache, manifest.BlobSha256 + ".multipart");
        // The file is opened without truncation so bytes left from an earlier run can be reused;
        // FileShare.None keeps other handles out while it is written.
        using (var output = new FileStream(staging, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Guard.Require(output.Length <= manifest.BlobBytes, "Cached multipart blob exceeds the authenticated extent.");
            var buffer = new byte[64 * 1024];
            foreach (var part in manifest.Parts)
            {
                ct.ThrowIfCancellationRequested();
                output.Position = part.Offset;
                var hashed = false;
                // A part is reused only when the file already reaches past its end and those bytes
                // hash to the part's Sha256.
                if (output.Length >= part.Offset + part.Bytes)
                {
                    using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var remaining = part.Bytes;
                    while (remaining > 0) { var read = await output.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct); Guard.Require(read > 0, "Cached multipart blob is truncated."); digest.AppendData(buffer, 0, read); remaining -= read; }
                    hashed = Convert.ToHexString(digest.GetHashAndReset()) == part.Sha256;
                }
                if (!hashed)
                {
                    // Cutting the file at this part's offset drops every later cached part too, so
                    // those parts are fetched again. If the first part fails its hash, the file
                    // becomes empty.
                    output.SetLength(part.Offset); output.Position = part.Offset;
                    var source = await fetch(part, progress is null ? null : new OffsetProgress(progress, part.Offset, manifest.BlobBytes), ct);
                    // The fetched file must match the part's hash and size before any of it is
                    // appended.
                    Guard.Require(Guard.Matches(source, part.Sha256, part.Bytes, null), "Multipart block rejected.");
                    using (var input = File.OpenRead(source)) await input.CopyToAsync(output, buffer.Length, ct);
                    output.Flush(true);
                    consumed?.Invoke(source, part);
                }
                // Progress jumps to the part's end offset whether the part was reused or fetched.
                progress?.Report((part.Offset + part.Bytes, manifest.BlobBytes));
            }
            output.Flush(true);
        }
        Guard.Require(Guard.Matches(staging, manifest.BlobSha256, manifest.BlobBytes, null), "Assembled multipart blob is inconsistent.");
        // A final file that failed the earlier match is kept under a unique suffixed name rather
        // than overwritten.
        if (File.Exists(final)) File.Move(final, final + ".previous-" + Guid.NewGuid().ToString("N"));
        File.Move(staging, final);
        return final;
    }
}
