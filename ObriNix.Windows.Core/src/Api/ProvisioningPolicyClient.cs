/*
 * Reads the managed-exclusion section of a well-known JSON manifest on the service with a plain
 * GET that carries no token. The manifest must have a Schema of at least 1 and a ManagedExclusions
 * section, and the returned policy always has non-null Domains and IPPrefixes lists.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ObriNix.Windows.Core.Models;

namespace ObriNix.Windows.Core.Api;

/// <summary>
/// Anonymously reads the server-authored managed-exclusion policy.
/// </summary>
public sealed class ProvisioningPolicyClient : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient _http;

    public ProvisioningPolicyClient(HttpMessageHandler? handler = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<ManagedExclusionPolicy> FetchManagedExclusionsAsync(
        string serviceUrl,
        CancellationToken cancellationToken = default)
    {
        // Same URL rule as the other clients: after trimming whitespace and trailing slashes, it
        // must be absolute https; the manifest path is absolute, so any path in the URL is
        // dropped.
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        }

        using var response = await _http.GetAsync(
            new Uri(baseUri, "/.well-known/obrinix.json"),
            cancellationToken);
        // A non-success status throws HttpRequestException; unlike the token-bearing clients, the
        // response body is not added to the message.
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<ProvisioningManifest>(
            Json,
            cancellationToken);
        if (manifest == null || manifest.Schema < 1 || manifest.ManagedExclusions == null)
        {
            throw new InvalidOperationException(
                "MASTER returned an unusable managed-exclusions policy");
        }

        // An absent JSON array deserializes as null; normalize it to empty.
        return manifest.ManagedExclusions with
        {
            Domains = manifest.ManagedExclusions.Domains ?? [],
            IPPrefixes = manifest.ManagedExclusions.IPPrefixes ?? []
        };
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
