/*
 * Computes the uppercase hex SHA-256 of a stream from its current position to its end. It reads in
 * pooled 1 MiB chunks, checks cancellation around each step, and reports cumulative progress as
 * (hashed, total). The total is fixed before reading, and a digest is returned only if exactly
 * that many bytes arrived.
 */
namespace Downloads;

using System.Buffers;

internal static class StreamHasher {
    internal const int BufferBytes = 1 << 20;
    internal static string ComputeSha256(Stream stream, Action<long, long>? progress = null, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        // Bytes before the current position are excluded: a 3 MiB stream at position 1 MiB expects
        // 2 MiB.
        long totalBytes = stream.Length - stream.Position;
        long hashedBytes = 0;
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferBytes);
        try {
            while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                int read = stream.Read(buffer, 0, BufferBytes);
                if (read == 0) break;
                cancellationToken.ThrowIfCancellationRequested();
                hashedBytes = checked(hashedBytes + read);
                // Detects a stream that grows while being hashed, before the extra bytes reach the
                // digest.
                Drarivik.Update.Guard.Require(hashedBytes <= totalBytes, "A hashed stream produced more bytes than its declared size.");
                hasher.AppendData(buffer, 0, read);
                progress?.Invoke(hashedBytes, totalBytes);
            }
            cancellationToken.ThrowIfCancellationRequested();
            Drarivik.Update.Guard.Require(hashedBytes == totalBytes, "A hashed stream was truncated.");
            progress?.Invoke(hashedBytes, totalBytes);
            cancellationToken.ThrowIfCancellationRequested();
            // The pooled buffer goes back to the pool in the finally block even when a check
            // throws.
            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }
}
