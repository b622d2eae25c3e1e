/*
 * Describes a mirrored package for one blob; a null ExtractionCode is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Drarivik.Update;
public sealed record TransportMirror(string BlobSha256, long BlobBytes, string PackageSha256, long PackageBytes, string Entry, string ShareUrl, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExtractionCode = null) {
    /// <summary>
    /// Shows only the two hashes, never the share link, entry or code.
    /// </summary>
    public override string ToString() => $"TransportMirror {{ BlobSha256 = {BlobSha256}, PackageSha256 = {PackageSha256}, [account/share/code redacted] }}";
}
