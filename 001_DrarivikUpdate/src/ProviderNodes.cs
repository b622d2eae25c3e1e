using System.Net;
using System.Text.RegularExpressions;

namespace Drarivik.Update;

/// <summary>
/// One share-provider API route: its host, path and the query parameter that carries the file id.
/// </summary>
public sealed record ProviderApiRoute(string Host, string Path, string IdParameter);

/// <summary>
/// An allowed host: "exact" matches the host alone; "suffix" matches subdomains of it with
/// MinimumLabels to MaximumLabels extra labels.
/// </summary>
public sealed record ProviderHostRule(string Host, string Match, int MinimumLabels, int MaximumLabels);

/// <summary>
/// The provider's own host, the hosts its pages and API may use, and the hosts files may come from.
/// </summary>
public sealed record ProviderNodeRules(string Host, ProviderHostRule[] Rules, ProviderHostRule[] Files);

public static class ProviderNodes
{
    public static ProviderNodeRules Defaults => new("pan.baidu.com",
        new ProviderHostRule[] { new("pan.baidu.com", "exact", 0, 0), new("share-api.example", "exact", 0, 0) },
        new ProviderHostRule[] { new("files.share.example", "suffix", 0, 1) });

    public static void Validate(ProviderNodeRules nodes)
    {
        Guard.Require(IsHost(nodes.Host), "Provider host is invalid.");
        foreach (var rules in new[] { nodes.Rules, nodes.Files })
            Guard.Require(rules is { Length: > 0 and <= 16 } && rules.Distinct().Count() == rules.Length && rules.All(static rule => rule is not null && IsHost(rule.Host) &&
                (rule.Match == "exact" ? rule.MinimumLabels == 0 && rule.MaximumLabels == 0 : rule.Match == "suffix" && rule.MinimumLabels >= 0 && rule.MaximumLabels is >= 1 and <= 4 && rule.MinimumLabels <= rule.MaximumLabels)),
                "Provider host rules are invalid.");
        Guard.Require(nodes.Rules.Any(rule => Allowed(rule, nodes.Host)), "Provider host is not among its own rules.");
    }

    /// <summary>
    /// An absolute https URL on the default port, without user info, on a host that a rule allows.
    /// </summary>
    public static Uri Url(string? value, ProviderHostRule[] rules)
    {
        Guard.Require(Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && rules.Any(rule => Allowed(rule, uri.IdnHost)), "Provider URL is not on an allowed host.");
        return uri!;
    }

    /// <summary>
    /// A fresh handler that follows no redirects and keeps no cookies.
    /// </summary>
    public static HttpMessageHandler Handler(DecompressionMethods decompression) =>
        new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = decompression };

    static bool IsHost(string? host) => host is { Length: > 0 and <= 190 } && Regex.IsMatch(host, @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+$");

    static bool Allowed(ProviderHostRule rule, string host)
    {
        if (rule.Match == "exact") return host == rule.Host;
        if (host != rule.Host && !host.EndsWith("." + rule.Host, StringComparison.Ordinal)) return false;
        var extra = host == rule.Host ? 0 : host[..^(rule.Host.Length + 1)].Split('.').Length;
        return extra >= rule.MinimumLabels && extra <= rule.MaximumLabels;
    }
}
