/*
 * Wraps an inner HTTP handler and turns any response whose status is in RetryableStatus into an
 * HttpRequestException that carries that status, so callers handle it like a transport failure
 * instead of reading the response.
 */
using App.Text;
using System.Net;
namespace Drarivik.Setup;

public sealed class SetupHttpHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    private static readonly HashSet<HttpStatusCode> RetryableStatus =
    [
        HttpStatusCode.RequestTimeout, HttpStatusCode.TooManyRequests,
        HttpStatusCode.InternalServerError, HttpStatusCode.BadGateway,
        HttpStatusCode.ServiceUnavailable, HttpStatusCode.GatewayTimeout
    ];

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        if (RetryableStatus.Contains(response.StatusCode))
        {
            // The response is disposed before the throw because the caller never receives it.
            response.Dispose();
            throw new HttpRequestException(StringTable.LoadString94(), null, response.StatusCode);
        }
        return response;
    }
}
