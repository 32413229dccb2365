using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Service;

/// <summary>A site kept outside the tunnel, optionally with its subdomains.</summary>
public sealed record BypassDomainRule(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("include_subdomains")] bool IncludeSubdomains);
