/*
 * Wraps three authenticated POST calls to the service: reading the account snapshot, creating a
 * top-up payment and revoking the current device, all over one HttpClient with a 10-second
 * timeout. Each method checks the same preconditions before any network traffic. The service URL,
 * after trimming whitespace and trailing slashes, must parse as an absolute https URI, and the
 * trimmed token must be at least 16 characters. The token travels in a custom request header. Each
 * endpoint path is absolute, so any path on the service URL is replaced. Failures surface as
 * ArgumentException for bad input, HttpRequestException with the status code and a clipped body,
 * or InvalidOperationException for an unusable response.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ObriNix.Windows.Core.Models;

namespace ObriNix.Windows.Core.Api;

public sealed class AccountAccessClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase naming and case-insensitive property matching when the response
    /// models are read.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>
    /// When a handler is passed, the HttpClient wraps it so a caller can inject its own transport;
    /// disposing this client disposes the HttpClient and, with it, a passed handler.
    /// </summary>
    public AccountAccessClient(HttpMessageHandler? handler = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<AccountAccessSnapshot> FetchAsync(
        string serviceUrl,
        string vpnToken,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        }

        var token = (vpnToken ?? string.Empty).Trim();
        // A null or whitespace-only token trims to empty and is rejected with the same message as
        // a short one; only the length is checked, not the content.
        if (token.Length < 16)
        {
            throw new ArgumentException("VPN token is missing", nameof(vpnToken));
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(baseUri, "/api/v3/tunnel/account"));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
        request.Headers.Accept.ParseAdd("application/json");
        // An empty body with an explicit content type; the token is sent in the X-RENDAREN-Token
        // header.
        request.Content = new ByteArrayContent([]);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // ResponseHeadersRead returns once the headers arrive, and the body is then read by the
        // calls below before the response is disposed at method exit.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            // Error bodies are clipped to 300 characters to keep the exception message bounded; a
            // 500 with body "oops" gives "Account HTTP 500: oops".
            if (body.Length > 300)
            {
                body = body[..300];
            }

            throw new HttpRequestException(
                $"Account HTTP {(int)response.StatusCode}: {body}",
                null,
                response.StatusCode);
        }

        var snapshot = await response.Content.ReadFromJsonAsync<AccountAccessSnapshot>(
            Json,
            cancellationToken);
        // Null covers a JSON null body; a Schema below 1 or a missing Direct section is also
        // rejected, so callers never receive a snapshot without Direct.
        if (snapshot == null || snapshot.Schema < 1 || snapshot.Direct == null)
        {
            throw new InvalidOperationException("MASTER returned an unusable account snapshot");
        }

        // A negative rate limit means a malformed snapshot, which must fail closed.
        if (snapshot.DirectRateLimitMbps < 0 ||
            snapshot.Direct.RateLimitMbps < 0)
        {
            throw new InvalidOperationException(
                "MASTER returned an invalid Direct rate limit");
        }

        return snapshot;
    }

    public async Task<PaymentCreateResult> CreateTopUpAsync(
        string serviceUrl,
        string vpnToken,
        long amountKopecks,
        string provider,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        }

        var token = (vpnToken ?? string.Empty).Trim();
        if (token.Length < 16)
        {
            throw new ArgumentException("VPN token is missing", nameof(vpnToken));
        }

        // The amount must lie from 1,000 to 10,000,000 kopecks inclusive, that is 10 to 100,000
        // roubles; 999 or 10,000,001 throws before any request is sent.
        if (amountKopecks is < 1_000L or > 10_000_000L)
        {
            throw new ArgumentOutOfRangeException(nameof(amountKopecks));
        }

        var paymentProvider = (provider ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(paymentProvider))
        {
            throw new ArgumentException("Payment provider is missing", nameof(provider));
        }

        var key = (idempotencyKey ?? string.Empty).Trim();
        // After trimming, the idempotency key must be 12 to 80 characters long, and it is sent in
        // the body in that trimmed form.
        if (key.Length is < 12 or > 80)
        {
            throw new ArgumentException(
                "Payment idempotency key is invalid",
                nameof(idempotencyKey));
        }

        // The property names are already snake_case and the camelCase policy leaves them
        // unchanged, so the body is {"amount_kopecks":…,"provider":…,"idempotency_key":…}.
        var body = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                amount_kopecks = amountKopecks,
                provider = paymentProvider,
                idempotency_key = key
            },
            Json);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(baseUri, "/api/v3/tunnel/payment"));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
        request.Headers.Accept.ParseAdd("application/json");
        request.Content = new ByteArrayContent(body);
        // The JSON bytes are labelled application/octet-stream rather than a JSON type, the same
        // content type the account and revoke calls use.
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/octet-stream");

        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = (
                await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            if (responseBody.Length > 300)
            {
                responseBody = responseBody[..300];
            }

            throw new HttpRequestException(
                $"Payment HTTP {(int)response.StatusCode}: {responseBody}",
                null,
                response.StatusCode);
        }

        var result = await response.Content.ReadFromJsonAsync<PaymentCreateResult>(
            Json,
            cancellationToken);
        // PaymentId and ConfirmationUrl must both be non-blank; a result missing either one is
        // rejected as unusable.
        if (result == null ||
            string.IsNullOrWhiteSpace(result.PaymentId) ||
            string.IsNullOrWhiteSpace(result.ConfirmationUrl))
        {
            throw new InvalidOperationException(
                "MASTER returned an unusable payment response");
        }

        return result;
    }

    public async Task RevokeSelfAsync(
        string serviceUrl,
        string vpnToken,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(serviceUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("MASTER service URL must be HTTPS", nameof(serviceUrl));
        }
        var token = (vpnToken ?? string.Empty).Trim();
        if (token.Length < 16)
        {
            throw new ArgumentException("VPN token is missing", nameof(vpnToken));
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(baseUri, "/api/v3/device/revoke-self"));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
        request.Headers.Accept.ParseAdd("application/json");
        request.Content = new ByteArrayContent([]);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Unlike the other two calls, this one buffers the whole response, and only 204 No Content
        // counts as success; any other status, including 200, falls through to the error path.
        using var response = await _http.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return;
        }

        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        // The body is clipped to 240 characters and becomes the whole message when it is
        // non-blank; an empty body gives a message such as "Device revoke HTTP 401".
        if (body.Length > 240)
        {
            body = body[..240];
        }
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(body)
                ? $"Device revoke HTTP {(int)response.StatusCode}"
                : body,
            null,
            response.StatusCode);
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
