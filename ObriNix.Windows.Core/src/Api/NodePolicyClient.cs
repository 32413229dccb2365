/*
 * Requests the node policy from the service with an optional mode and preferred node. The response
 * is accepted only if it has a positive revision and at least one node, and every node has a
 * non-blank Id, Server and Sni. Input checks match the other service clients: a trimmed https URL,
 * and a trimmed token of at least 16 characters sent in a custom header.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObriNix.Windows.Core.Models;

namespace ObriNix.Windows.Core.Api;

/// <summary>
/// Fetches the server-authored Hysteria node policy.
/// </summary>
public sealed class NodePolicyClient : IDisposable
{
    /// <summary>
    /// WhenWritingNull drops null request fields, so a request with neither a mode nor a preferred
    /// node serializes as {}.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    readonly HttpClient _http;

    public NodePolicyClient(HttpMessageHandler? handler = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// The explicit snake_case names fix the wire form; the Web policy alone would produce mode and
    /// preferredNodeId.
    /// </summary>
    sealed record NodePolicyRequest(
        [property: JsonPropertyName("mode")] string? Mode,
        [property: JsonPropertyName("preferred_node_id")] string? PreferredNodeId);

    public async Task<NodePolicy> FetchAsync(
        string serviceUrl,
        string vpnToken,
        string? mode = null,
        string? preferredNodeId = null,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        if ((vpnToken ?? string.Empty).Trim().Length < 16)
            throw new ArgumentException("VPN token is missing", nameof(vpnToken));
        // Mode is normalized before sending, so an unknown mode is omitted rather than rejected; a
        // blank preferred node id is also omitted, and any other value is sent trimmed.
        var normalizedMode = NormalizeMode(mode);
        var body = new NodePolicyRequest(
            normalizedMode,
            string.IsNullOrWhiteSpace(preferredNodeId) ? null : preferredNodeId.Trim());
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(baseUri, "/api/v3/tunnel/node-policy"));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", vpnToken.Trim());
        request.Headers.Accept.ParseAdd("application/json");
        request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // The error message carries the status code and up to 300 characters of the trimmed
        // response body.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Node policy HTTP {(int)response.StatusCode}: {(await response.Content.ReadAsStringAsync(cancellationToken)).Trim()[..Math.Min(300, (await response.Content.ReadAsStringAsync(cancellationToken)).Trim().Length)]}",
                null,
                response.StatusCode);
        var policy = await response.Content.ReadFromJsonAsync<NodePolicy>(Json, cancellationToken)
            ?? throw new InvalidOperationException("MASTER returned an unusable node policy");
        // A non-positive revision or an empty node list is treated the same way as a null body.
        if (policy.Revision <= 0 || policy.Nodes.Count == 0)
            throw new InvalidOperationException("MASTER returned an unusable node policy");
        if (policy.Nodes.Any(node =>
                string.IsNullOrWhiteSpace(node.Id) ||
                string.IsNullOrWhiteSpace(node.Server) ||
                string.IsNullOrWhiteSpace(node.Sni)))
            throw new InvalidOperationException("MASTER returned an invalid Hysteria node");
        return policy;
    }

    /// <summary>
    /// Trims and lowercases the value, then keeps only the three known modes: " Manual " becomes
    /// "manual", while "auto" or null becomes null.
    /// </summary>
    static string? NormalizeMode(string? raw)
    {
        var mode = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return mode is "automatic" or "automatic_ru" or "manual" ? mode : null;
    }

    public void Dispose() => _http.Dispose();
}
