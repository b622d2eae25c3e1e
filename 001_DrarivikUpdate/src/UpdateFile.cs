/*
 * A record of an update file's path, kind, and its hashes and byte sizes.
 */
namespace Drarivik.Update;

public sealed record UpdateFile(string Path, string Kind, string? BaseSha256, long BaseBytes, string TargetSha256, long TargetBytes, string BlobSha256, long BlobBytes);
