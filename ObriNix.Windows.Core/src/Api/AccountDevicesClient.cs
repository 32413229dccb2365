/*
 * Lists the account's devices and renames or detaches one of them, through a shared request
 * builder over an HttpClient with a 10-second timeout. Request uses GET when there is no body and
 * POST with a JSON body otherwise, and ActionAsync picks the endpoint from whether a name is
 * given.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ObriNix.Windows.Core.Models;

namespace ObriNix.Windows.Core.Api;

public sealed class AccountDevicesClient : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient _http;

    public AccountDevicesClient(HttpMessageHandler? handler = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// The service URL must parse as an absolute https URI and is not trimmed here; the token is
    /// placed in the custom header without checks, and suffix is appended to the fixed devices
    /// path.
    /// </summary>
    static HttpRequestMessage Request(string serviceUrl, string token, string suffix, object? body = null)
    {
        if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Service URL must be HTTPS");
        var request = new HttpRequestMessage(
            body == null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(baseUri, "/api/v3/account/devices" + suffix));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
        if (body != null)
            request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// Any non-success status throws from EnsureSuccessStatusCode; a JSON null body throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<AccountDevicesSnapshot> FetchAsync(string serviceUrl, string token, CancellationToken cancellationToken = default)
    {
        using var request = Request(serviceUrl, token, "");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AccountDevicesSnapshot>(Json, cancellationToken)
            ?? throw new InvalidOperationException("Devices response missing");
    }

    public async Task ActionAsync(string serviceUrl, string token, long id, string? name, bool confirmCurrent, CancellationToken cancellationToken = default)
    {
        // A null name means detach, which sends id and confirm_current; any non-null name, even an
        // empty one, means rename with id and name. For id 7, a null name and confirmCurrent
        // false, the POST goes to /detach with {"id":7,"confirm_current":false}.
        object body = name == null ? new { id, confirm_current = confirmCurrent } : new { id, name };
        using var request = Request(serviceUrl, token, name == null ? "/detach" : "/rename", body);
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();
}
