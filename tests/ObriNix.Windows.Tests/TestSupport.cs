using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace ObriNix.Windows.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder before any test runs,
    /// so stores and logs never touch the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateLocalAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "obrinix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public const string Service = "https://vpn-service.example";
    public const string Token = "token-0123456789abcdef";

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>An in-process server: answers each request and keeps what was sent.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Seen.Add((request, body));
        return respond(request);
    }
}
