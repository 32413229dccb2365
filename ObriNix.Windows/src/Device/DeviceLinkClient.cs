using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObriNix.Windows.Core.Auth;

namespace ObriNix.Windows.Device;

/// <summary>
/// What the service answers for a paired device; DeviceAccessStore keeps it.
/// </summary>
public sealed record DevicePairingResult(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("service_url")] string ServiceUrl,
    [property: JsonPropertyName("vpn_token")] string VpnToken);

/// <summary>
/// Pairs this PC with an account: the one-time code from the cabinet plus the signed registration.
/// </summary>
public sealed class DeviceLinkClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Uri _baseUri;
    private readonly HttpClient _http;

    public DeviceLinkClient(string serviceUrl, HttpMessageHandler? handler = null)
    {
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        }

        _baseUri = baseUri;
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<DevicePairingResult> PairAsync(
        DeviceRegistration registration,
        string pairingCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        var code = (pairingCode ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            throw new ArgumentException("Pairing code is missing", nameof(pairingCode));
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(
            new { pairing_code = code, registration },
            Json);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(_baseUri, "/api/v3/device/pair"));
        request.Headers.Accept.ParseAdd("application/json");
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            if (responseBody.Length > 300)
            {
                responseBody = responseBody[..300];
            }

            throw new HttpRequestException(
                $"Pairing HTTP {(int)response.StatusCode}: {responseBody}",
                null,
                response.StatusCode);
        }

        var result = await response.Content.ReadFromJsonAsync<DevicePairingResult>(
            Json,
            cancellationToken);
        // The access is usable only with a device id, an HTTPS service and a full-length token.
        if (result == null ||
            string.IsNullOrWhiteSpace(result.DeviceId) ||
            !Uri.TryCreate(result.ServiceUrl, UriKind.Absolute, out var serviceUri) ||
            serviceUri.Scheme != Uri.UriSchemeHttps ||
            (result.VpnToken ?? string.Empty).Trim().Length < 16)
        {
            throw new InvalidOperationException("MASTER returned an unusable pairing response");
        }

        return result with { VpnToken = result.VpnToken!.Trim() };
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
