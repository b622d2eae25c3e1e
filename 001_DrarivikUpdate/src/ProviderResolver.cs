/*
 * Checks a set of provider resolver rules, builds an API URL from a share URL and an endpoint, and
 * reads a scalar value out of a JSON response. Validate enforces size, uniqueness and pattern
 * limits on every part of a ProviderResolverRules. Api accepts only a URL that matches one of the
 * rule's host, path and id-parameter routes. Field tries several dotted paths and requires every
 * path it finds to give the same value.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Drarivik.Update;

public static class ProviderResolver
{
    /// <summary>
    /// Because this is an expression-bodied property, each read builds a new record with fresh
    /// arrays. The two routes differ only in their host.
    /// </summary>
    public static ProviderResolverRules Defaults => new(
        new ProviderApiRoute[] {
            new(StringTable.TextEntry403(), StringTable.TextEntry404(), StringTable.TextEntry2()),
            new(StringTable.TextEntry346(), StringTable.TextEntry404(), StringTable.TextEntry2())
    }, new[] { StringTable.TextEntry405() }, new[] { StringTable.TextEntry300() }, new[] { StringTable.TextEntry406() }, new[] { StringTable.TextEntry359() }, new[] { StringTable.TextEntry294() }, StringTable.TextEntry295(), StringTable.TextEntry407());

    /// <summary>
    /// The 100 ms timeout bounds each match, so a slow pattern throws RegexMatchTimeoutException
    /// instead of running on.
    /// </summary>
    private static bool Matches(string input, string pattern) =>
        Regex.IsMatch(input, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static void Validate(ProviderResolverRules rules)
    {
        Guard.Require(rules.Apis is { Length: > 0 and <= 8 }, StringTable.TextEntry408());
        // The set holds routes despite its name. Add returns false for an entry equal to one
        // already seen, so repeated routes fail the check.
        var hosts = new HashSet<ProviderApiRoute>();
        foreach (var route in rules.Apis) {
            Guard.Require(route is not null && hosts.Add(route) && route.Host is { Length: > 0 and <= 190 }, StringTable.TextEntry409());
            var hostRule = new ProviderHostRule(route.Host, StringTable.TextEntry190(), 0, 0);
            // Each host is run through node validation as a one-rule set, using the same rule in
            // both lists.
            ProviderNodes.Validate(new ProviderNodeRules(route.Host, new[]{hostRule}, new[]{hostRule}));
            Guard.Require(route.Path is { Length: > 1 and <= 128 } && Matches(route.Path, StringTable.TextEntry410()) &&
                route.IdParameter is { Length: > 0 and <= 32 } && Matches(route.IdParameter, StringTable.TextEntry411()),
                StringTable.TextEntry412());
        }
        // Each of the three field lists needs 1 to 4 distinct names, and each name must be 1 to 64
        // characters.
        foreach (var fields in new[] { rules.SuccessFields, rules.DomainFields, rules.LinkFields })
            Guard.Require(fields is { Length: > 0 and <= 4 } && fields.Distinct().Count() == fields.Length &&
                fields.All(static field => field is { Length: > 0 and <= 64 } && Matches(field, StringTable.TextEntry674())), StringTable.TextEntry413());
        foreach (var values in new[] { rules.SuccessValues, rules.DownloadActions })
            Guard.Require(values is { Length: > 0 and <= 4 } && values.Distinct().Count() == values.Length &&
                values.All(static value => value is { Length: > 0 and <= 32 } && Matches(value, StringTable.TextEntry675())), StringTable.TextEntry414());
        // GatewaySuffix may be empty if its pattern allows it, but a null suffix fails the
        // property pattern.
        Guard.Require(rules.GatewayPath is { Length: > 1 and <= 64 } && Matches(rules.GatewayPath, StringTable.TextEntry415()) &&
            rules.GatewaySuffix is { Length: <= 64 } && Matches(rules.GatewaySuffix, StringTable.TextEntry416()), StringTable.TextEntry417());
    }

    public static Uri Api(Uri share, string endpoint, ProviderResolverRules rules)
    {
        // The endpoint's text is screened before resolution, so rejected characters and sequences
        // never reach Uri parsing.
        Guard.Require(endpoint is { Length: > 0 and <= 512 } && !endpoint.Contains('\\') && !endpoint.Contains('%') && !endpoint.Any(static c => char.IsControl(c) || char.IsWhiteSpace(c)) &&
            !endpoint.Contains(StringTable.TextEntry418(), StringComparison.Ordinal) && !endpoint.Contains(StringTable.TextEntry419(), StringComparison.Ordinal) && !endpoint.StartsWith(StringTable.TextEntry420(), StringComparison.Ordinal), StringTable.TextEntry360());
        // A relative endpoint resolves against share. An absolute one replaces it entirely, which
        // is why the host is checked next.
        Guard.Require(Uri.TryCreate(share, endpoint, out var uri), StringTable.TextEntry360());
        var hosts = rules.Apis.Select(static route => new ProviderHostRule(route.Host, StringTable.TextEntry190(), 0, 0)).Distinct().ToArray();
        ProviderNodes.Url(uri!.AbsoluteUri, hosts);
        // The host and path must equal one route's exactly, and the query must match a pattern
        // built around that route's escaped id parameter.
        Guard.Require(rules.Apis.Any(route =>
            route.Host == uri.IdnHost && route.Path == uri.AbsolutePath && Matches(uri.Query, StringTable.TextEntry676() + Regex.Escape(route.IdParameter) + StringTable.TextEntry677())), StringTable.TextEntry360());
        return uri;
    }

    public static string Field(JsonElement root, string[] candidates)
    {
        string? selected = null;
        foreach (var candidate in candidates)
        {
            var current = root; var found = true;
            foreach (var part in candidate.Split('.'))
            {
                // A non-object partway along a path counts as "not found", not as an error, so the
                // next candidate is still tried.
                if (current.ValueKind != JsonValueKind.Object) { found = false; break; }
                var matches = current.EnumerateObject().Where(property => property.NameEquals(part)).ToArray();
                // A JSON object that repeats the property name is rejected rather than resolved by
                // picking one.
                Guard.Require(matches.Length <= 1, StringTable.TextEntry421());
                if (matches.Length == 0) { found = false; break; }
                current = matches[0].Value;
            }
            if (!found) continue;
            Guard.Require(current.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False, StringTable.TextEntry422());
            // Numbers keep their raw JSON text, so 1.50 stays "1.50".
            var value = current.ValueKind == JsonValueKind.String ? current.GetString()! : current.ToString();
            // For candidates ["id", "data.id"] holding 5 and "5", both give "5" and agree, but "5"
            // and "6" would fail.
            Guard.Require(selected is null || selected == value, StringTable.TextEntry423());
            selected = value;
        }
        Guard.Require(selected is not null, StringTable.TextEntry424());
        return selected!;
    }
}
