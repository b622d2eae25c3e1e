/*
 * Signed description of one slice of a blob: offset, length and SHA-256.
 */
namespace Drarivik.Update;

public sealed record BlobPart(long Offset,long Bytes,string Sha256);
