/*
 * A record of API routes, JSON field names, accepted values, and gateway path and suffix.
 */
namespace Drarivik.Update;

public sealed record ProviderResolverRules(
    ProviderApiRoute[] Apis,
    string[] SuccessFields,
    string[] SuccessValues,
    string[] DomainFields,
    string[] LinkFields,
    string[] DownloadActions,
    string GatewayPath,
    string GatewaySuffix);
