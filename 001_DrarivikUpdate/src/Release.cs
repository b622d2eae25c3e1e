/*
 * Builds, signs, checks and stores release manifests. ReleaseCodec.Sign validates a Release,
 * serializes it with the shared Json options, signs those exact bytes with RSA-PSS over SHA-256
 * and wraps payload and signature as base64 in an Envelope. Verify runs the same steps in reverse:
 * it checks the size, then the signature, and only then deserializes, validates and checks the
 * sequence and time window. Guard is the single failure path, throwing InvalidDataException with a
 * reason text, and it confines manifest paths under a root before any file IO.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;
using Downloads;

namespace Drarivik.Update;

/// <summary>
/// Signed release manifest.
/// Security premises: an attacker may corrupt or replay downloaded bytes. Accepting a manifest
/// requires an authentic validity window; every path, size and hash is bounded before file IO.
/// </summary>
public sealed record Release(int Schema, long Sequence, string Channel, string Title,
    DateTimeOffset PublishedAt, DateTimeOffset PreloadAt, DateTimeOffset? RequiredAt,
    DateTimeOffset ExpiresAt, UpdateFile[] Files, UpdateFile? FullPde = null,
    string? Version = null, string Purpose = "game", string[]? RuntimeFiles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? InstallFiles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] UpdateFile[]? PdeDeltas = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] UpdateFile[]? LauncherDeltas = null)
{
    /// <summary>
    /// A null RequiredAt never becomes required; otherwise the bound is inclusive, so now equal to
    /// RequiredAt already returns true.
    /// </summary>
    public bool Required(DateTimeOffset now)
    {
        return RequiredAt is { } at && now >= at;
    }
}

/// <summary>
/// Payload holds the exact serialized bytes that were signed, so verification never depends on how
/// the JSON would be re-serialized.
/// </summary>
public sealed record Envelope(string Payload, string Signature);

public static class Guard
{
    public static void Require(bool value, string reason)
    {
        if (!value) throw new InvalidDataException(reason);
    }

    public static void Relative(string path)
    {
        // Only non-empty, unrooted paths under 200 characters that use forward slashes and contain
        // no colon or NUL get past this check.
        Require(!string.IsNullOrEmpty(path) && path.Length < 200 && !Path.IsPathRooted(path) &&
            !path.Contains('\\') && !path.Contains(':') && !path.Contains('\0'),
            StringTable.TextEntry472());
        // Each segment must match the first pattern, must not end in '.', and must not match the
        // second pattern in any letter case; a doubled slash yields an empty segment that still
        // has to pass the pattern.
        foreach (var part in path.Split('/'))
            Require(Regex.IsMatch(part, StringTable.TextEntry473()) && !part.EndsWith('.') &&
                !Regex.IsMatch(part, StringTable.TextEntry219(), RegexOptions.IgnoreCase), StringTable.TextEntry474());
    }

    public static string Inside(string root, string relative)
    {
        Relative(relative);
        // Resolving to a full path collapses any "." or ".." segments so the prefix test below
        // sees the real target.
        var base_ = Path.GetFullPath(root);
        var result = Path.GetFullPath(Path.Combine(base_, relative));
        // The appended separator stops a sibling such as root "game" from accepting "gamesave/x"
        // and also rejects a result equal to the root itself.
        Require(result.StartsWith(Path.TrimEndingDirectorySeparator(base_) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase), StringTable.TextEntry475());
        // reject reparse points along the existing ancestry
        for (var cursor = result; cursor != null; cursor = Path.GetDirectoryName(cursor))
            if (File.Exists(cursor) || Directory.Exists(cursor))
                Require((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) == 0,
                    StringTable.TextEntry476());
        return result;
    }

    public static string Hash(string path, Action<long, long>? progress = null)
    {
        // FileShare.Read lets other readers keep the file open while it is hashed.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            4096, FileOptions.SequentialScan);
        return StreamHasher.ComputeSha256(input, progress, default);
    }

    public static bool Matches(string path, string hash, long bytes, Action<long, long>? progress = null)
    {
        // Existence and length are checked first, so a file of the wrong size is never read; the
        // hash text is compared ordinally and must match StreamHasher's casing.
        return File.Exists(path) && new FileInfo(path).Length == bytes && Hash(path, progress) == hash;
    }

    public static void FlushJson<T>(string path, T value)
    {
        // The temporary sibling gets the same Inside checks, so the file name must itself be a
        // valid relative segment.
        var target = Inside(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path) + StringTable.TextEntry477());
        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, value, ReleaseCodec.Json);
            // Flush(true) pushes the data to disk before the rename, and the using block closes
            // the stream before the Move runs.
            output.Flush(true);
        }

        // The overwriting move swaps in the complete new file, so readers see either the old
        // content or the full new content.
        File.Move(target, path, true);
    }
}

public static class ReleaseCodec
{
    public const string ClientPurpose = "game";
    public const string LauncherPurpose = "launcher";
    public const string Stable = "stable";
    public const string Beta = "beta";
    public const string TransportSchema = "kcu-transport-v1";
    /// <summary>
    /// The signed transport policy, and the folder of mirror metadata, relative to an origin.
    /// </summary>
    public const string CurrentTransportFile = "transport.json";
    public const string MirrorMetadataPrefix = "mirrors/";

    public static bool IsHash(string? value)
    {
        // A null value returns false without reaching the regex.
        return value != null && Regex.IsMatch(value, StringTable.TextEntry448());
    }

    public static Release Verify(byte[] envelope, string publicPem, string channel,
        long minimumSequence = 0, DateTimeOffset? clock = null)
    {
        // The 1 MiB cap applies before any parsing or decoding.
        Guard.Require(envelope.Length <= 1024 * 1024, StringTable.TextEntry449());
        var wrapped = JsonSerializer.Deserialize<Envelope>(envelope, Json)
            ?? throw new InvalidDataException(StringTable.TextEntry450());
        var payload = Convert.FromBase64String(wrapped.Payload);
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(publicPem);
        // The key-size test short-circuits, so a key under 2048 bits is refused without checking
        // the signature.
        Guard.Require(rsa.KeySize >= 2048 && rsa.VerifyData(payload,
            Convert.FromBase64String(wrapped.Signature),
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pss), StringTable.TextEntry451());
        // The Release is deserialized only from payload bytes whose signature has already been
        // verified.
        var r = JsonSerializer.Deserialize<Release>(payload, Json) ?? throw new InvalidDataException(StringTable.TextEntry452());
        Validate(r, channel);
        var now = clock ?? DateTimeOffset.UtcNow;
        // Passing the last accepted sequence, say 41, accepts 41 and 42 but rejects 40; the
        // default 0 accepts any, since Validate requires Sequence above 0.
        Guard.Require(r.Sequence >= minimumSequence, StringTable.TextEntry453());
        // PublishedAt may lead the local clock by up to five minutes; ExpiresAt must lie strictly
        // after now.
        Guard.Require(r.PublishedAt <= now.AddMinutes(5) && r.ExpiresAt > now,
            StringTable.TextEntry454());
        return r;
    }

    /// <summary>
    /// Sign and Verify both call this, so a manifest that can be signed also passes these
    /// structural checks when it is read back.
    /// </summary>
    public static void Validate(Release release, string channel)
    {
        Guard.Require(release.Schema is >= 1 and <= 3 && release.Sequence > 0 &&
            release.Channel == channel && (channel == StringTable.TextEntry76() || channel == StringTable.TextEntry75()),
            StringTable.TextEntry455());
        Guard.Require(!string.IsNullOrWhiteSpace(release.Title) && release.Title.Length <= 200,
            StringTable.TextEntry456());
        Guard.Require(release.Purpose == StringTable.TextEntry1() || release.Purpose == StringTable.TextEntry194(), StringTable.TextEntry457());
        Guard.Require(release.Version == null || Regex.IsMatch(release.Version, StringTable.TextEntry458()),
            StringTable.TextEntry459());
        // The order must be PublishedAt <= PreloadAt < ExpiresAt <= PublishedAt + 31 days, and any
        // RequiredAt must fall in [PreloadAt, ExpiresAt). Published day 0, preload day 1 and
        // expiry day 20 pass; expiry day 32 fails.
        Guard.Require(release.PreloadAt >= release.PublishedAt && release.ExpiresAt > release.PreloadAt
            && release.ExpiresAt <= release.PublishedAt.AddDays(31) && (release.RequiredAt is not { } required
            || required >= release.PreloadAt && required < release.ExpiresAt),
            StringTable.TextEntry460());
        Guard.Require(release.Files is { Length: > 0 and <= 128 }, StringTable.TextEntry461());
        // Paths that differ only in letter case count as duplicates, which matches Inside's
        // case-insensitive prefix check.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in release.Files)
        {
            Guard.Relative(file.Path);
            Guard.Require(paths.Add(file.Path), StringTable.TextEntry462());
            // One purpose allows only a single file at one fixed path, of one kind, with no base
            // and no FullPde; the other purpose checks each path against its allowed categories.
            Guard.Require(release.Purpose == StringTable.TextEntry194()
                ? file.Path == StringTable.TextEntry196() && release.Files.Length == 1 && file.Kind == StringTable.TextEntry2() && file.BaseSha256 == null && release.FullPde == null
                : file.Path == StringTable.TextEntry41() || AuxiliaryPde.Allows(release, file)
                || file.Path.StartsWith(StringTable.TextEntry463(), StringComparison.Ordinal) || RuntimeIntegrity.Managed(release, file.Path)
                || ClientBootstrap.Managed(release, file.Path),
                StringTable.TextEntry464());
            Guard.Require((file.Kind == StringTable.TextEntry2() || file.Kind == StringTable.TextEntry3() || file.Kind == StringTable.TextEntry58())
                && IsHash(file.TargetSha256)
                && IsHash(file.BlobSha256) && (file.BaseSha256 == null || IsHash(file.BaseSha256)),
                StringTable.TextEntry465());
            // The cap of 16 GiB is 17,179,869,184 bytes; a target may be empty, but a blob must
            // hold at least one byte.
            Guard.Require(file.BaseBytes is >= 0 and <= 16L * 1024 * 1024 * 1024, StringTable.TextEntry466());
            Guard.Require(file.TargetBytes is >= 0 and <= 16L * 1024 * 1024 * 1024 && file.BlobBytes is > 0 and <= 16L * 1024 * 1024 * 1024,
                StringTable.TextEntry467());
            Guard.Require(file.BaseSha256 != null || file.BaseBytes == 0,
                StringTable.TextEntry468());
            Guard.Require(file.Kind != StringTable.TextEntry58() || file.BaseSha256 != null,
                StringTable.TextEntry469());
            // For this kind the blob is the target itself, so the hash and size must be equal.
            Guard.Require(file.Kind != StringTable.TextEntry2() || (file.TargetSha256 == file.BlobSha256 && file.TargetBytes == file.BlobBytes),
                StringTable.TextEntry470());
        }

        // These validators run after every file's path, hashes and sizes have passed the loop.
        PdeDeltaChoices.Validate(release);
        LauncherDeltaChoices.Validate(release);
        RuntimeIntegrity.Validate(release);
        ClientBootstrap.Validate(release);

        if (release.FullPde is { } exact)
        {
            // Duplicates were already rejected, so SingleOrDefault finds at most one entry.
            var entry = release.Files.SingleOrDefault(file => file.Path == StringTable.TextEntry41());
            // FullPde must be the whole-file form of the matching entry: no base, and its blob
            // hash and size equal to the target's.
            Guard.Require(entry != null && exact.Path == entry.Path && exact.Kind == StringTable.TextEntry2() &&
                exact.BaseSha256 == null && exact.BaseBytes == 0 &&
                exact.TargetBytes == entry.TargetBytes && exact.TargetSha256 == entry.TargetSha256 &&
                exact.BlobSha256 == exact.TargetSha256 && exact.BlobBytes == exact.TargetBytes,
                StringTable.TextEntry471());
        }
    }

    public static byte[] Sign(Release release, System.Security.Cryptography.RSA rsa)
    {
        Validate(release, release.Channel);
        // These raw bytes are both signed and embedded, so Verify checks exactly what was signed.
        var raw = JsonSerializer.SerializeToUtf8Bytes(release, Json);
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(raw),
            Convert.ToBase64String(rsa.SignData(raw, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pss))), Json);
    }

    /// <summary>
    /// Web defaults use camelCase names and match properties case-insensitively on read; Sign,
    /// Verify and FlushJson share this instance so the field names agree.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public sealed class UnapprovedRuntimeException : IOException
{
    /// <summary>
    /// The message is the table text followed directly by the path.
    /// </summary>
    public UnapprovedRuntimeException(string path)
        : base(StringTable.TextEntry478() + path) { }
}
