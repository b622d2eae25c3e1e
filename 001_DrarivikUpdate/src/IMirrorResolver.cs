/*
 * Defines a disposable contract that resolves a transport mirror to a URI asynchronously.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drarivik.Update;

public interface IMirrorResolver : IDisposable
{
    /// <summary>
    /// The result is nullable, so callers must handle a null URI.
    /// </summary>
    Task<Uri?> Resolve(TransportMirror mirror, CancellationToken ct);
}
