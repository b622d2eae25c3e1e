namespace Drarivik.Setup;

/// <summary>
/// Passes requests on and adds every response body byte read to the meter; with successOnly, the
/// bodies of failed responses are not counted.
/// </summary>
public sealed class SetupCountingHandler(HttpMessageHandler inner, SetupTransferMeter meter, bool successOnly) : DelegatingHandler(inner)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        // With successOnly, failed responses keep their original content and count nothing.
        if (successOnly && !response.IsSuccessStatusCode) return response;
        // Bytes are counted as the caller reads them, so a body left unread adds nothing.
        var counted = new StreamContent(new CountingStream(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), meter));
        // Copying the headers keeps Content-Length and Content-Type on the wrapped body. The
        // values are added as they came, without revalidation.
        foreach (var header in response.Content.Headers) counted.Headers.TryAddWithoutValidation(header.Key, header.Value);
        response.Content = counted;
        return response;
    }

    private sealed class CountingStream(Stream body, SetupTransferMeter meter) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) { var read = body.Read(buffer, offset, count); meter.AddReceived(read); return read; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) { var read = await body.ReadAsync(buffer, ct).ConfigureAwait(false); meter.AddReceived(read); return read; }
        /// <summary>
        /// The array overload routes through the memory overload, so each read is counted once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper disposes the underlying response stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) body.Dispose(); base.Dispose(disposing); }
    }
}
