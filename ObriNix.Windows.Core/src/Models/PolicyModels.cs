/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON through their property
 * attributes: a node entry with session, capacity and load figures, and a provisioning manifest
 * whose managed exclusion policy holds a revision, a hash and arrays of domain and IP-prefix
 * rules.
 */
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Models;

/// <summary>
/// Capacity is nullable, so an absent or null capacity reads as null, while absent int and bool
/// fields fall back to 0 and false.
/// </summary>
public sealed record NodePolicyNode(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("public_ip")] string PublicIp,
    [property: JsonPropertyName("sni")] string Sni,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("active_sessions")] int ActiveSessions,
    [property: JsonPropertyName("capacity")] int? Capacity,
    [property: JsonPropertyName("load_percent")] int LoadPercent,
    [property: JsonPropertyName("selectable")] bool Selectable,
    [property: JsonPropertyName("is_russia")] bool IsRussia);

public sealed record ProvisioningManifest(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("managed_exclusions")] ManagedExclusionPolicy ManagedExclusions);

/// <summary>
/// An absent or null domains or ip_prefixes array leaves that property null rather than empty.
/// </summary>
public sealed record ManagedExclusionPolicy(
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("domains")] ManagedDomainRule[] Domains,
    [property: JsonPropertyName("ip_prefixes")] ManagedIPRule[] IPPrefixes);

public sealed record ManagedDomainRule(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("include_subdomains")] bool IncludeSubdomains,
    [property: JsonPropertyName("category")] string Category);

/// <summary>
/// Prefix stays an unparsed string; these records do not check it as an IP prefix.
/// </summary>
public sealed record ManagedIPRule(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("prefix")] string Prefix,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category);
