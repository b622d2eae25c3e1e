using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Downloads;

namespace Drarivik.Update;

/// <summary>
/// Resolves a mirror's share link into a checked file URL: reads the share page's request script,
/// posts its fields to the provider's API and builds the file URL from the answer.
/// </summary>
public sealed class LanzouMirrorResolver : IMirrorResolver
{
    readonly ProviderResolverRules rules;
    readonly HttpClient http;

    public LanzouMirrorResolver(ProviderResolverRules? rules) : this(rules, ProviderNodes.Handler(DecompressionMethods.All)) { }

    internal LanzouMirrorResolver(ProviderResolverRules? rules, HttpMessageHandler handler)
    {
        this.rules = rules ?? ProviderResolver.Defaults;
        ProviderResolver.Validate(this.rules);
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 65_536 };
    }

    /// <summary>
    /// Null when the provider answers without success.
    /// </summary>
    public async Task<Uri?> Resolve(TransportMirror mirror, CancellationToken ct)
    {
        var share = new Uri(mirror.ShareUrl, UriKind.Absolute);
        string page;
        using (var response = await http.GetAsync(share, ct)) page = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct);
        // The request script is the one inline script of the page that calls the request function.
        var script = Regex.Matches(page, @"<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
            .Select(match => match.Groups[1].Value).Where(Requests).ToArray();
        Guard.Require(script.Length == 1, "The share page has no single request script.");
        var request = mirror.ExtractionCode is { } code
            ? DownloadLinkExtractor.ResolveDownload(script[0], share, rules, code)
            : DownloadLinkExtractor.ParseDownloadScript(script[0], share, rules);
        using var answer = await http.PostAsync(request.Endpoint, new FormUrlEncodedContent(request.Fields), ct);
        using var json = JsonDocument.Parse(await answer.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync(ct));
        if (!rules.SuccessValues.Contains(ProviderResolver.Field(json.RootElement, rules.SuccessFields))) return null;
        return TransportCodec.FileUrl(ProviderResolver.Field(json.RootElement, rules.DomainFields) + rules.GatewayPath + ProviderResolver.Field(json.RootElement, rules.LinkFields) + rules.GatewaySuffix);
    }

    static bool Requests(string script)
    {
        try { return DownloadLinkExtractor.HasDownloadPattern(script); }
        catch (InvalidDataException) { return false; }
    }

    public void Dispose() => http.Dispose();
}
