/*
 * Builds diagnostic reports from caller input plus the recent diagnostic log, scrubs tokens,
 * SSIDs, user paths and email addresses from the text, and posts each report as JSON to the
 * device's service over HTTPS. Reports first go into a JSON queue file capped at 20 entries. Every
 * load, send and save of that file runs under one single-slot semaphore, so calls on one instance
 * never interleave. Sending walks the queue from the oldest entry and stops at the first report
 * that must wait, which keeps later reports in order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Models;
using ObriNix.Windows.Updates;

namespace ObriNix.Windows.Diagnostics;

public sealed class ClientDiagnosticReporter : IDisposable
{
    /// <summary>
    /// When the queue grows past this, the oldest entries are cut from the front.
    /// </summary>
    private const int MaxQueuedReports = 20;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Group 1 keeps the key name so Sanitize can write "key=&lt;redacted&gt;"; the value ends at
    /// whitespace, semicolon, comma or ampersand.
    /// </summary>
    private static readonly Regex SecretAssignment = new(
        @"(?i)(vpn[_-]?token|access[_-]?token|authorization|password|api[_-]?key|secret)\s*[:=]\s*([^\s;,&]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BearerToken = new(@"(?i)\bBearer\s+[^\s,;]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs to the end of the line or a semicolon, so SSIDs containing spaces are covered whole.
    /// </summary>
    private static readonly Regex Ssid = new(@"(?i)\bssid\s*[:=]\s*([^;\r\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UserPath = new(@"(?i)[A-Z]:\\Users\\[^\\\s;]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Email = new(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly HttpClient _http;
    /// <summary>
    /// Guards the queue file and the send loop together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClientDiagnosticReporter(HttpMessageHandler? handler = null)
    {
        // A supplied handler is disposed along with the client.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        // A request that times out throws, and FlushLockedAsync treats that as a reason to stop
        // and keep the report.
        _http.Timeout = TimeSpan.FromSeconds(8);
    }

    private static string QueuePath => Path.Combine(WindowsDiagnosticLog.LogDirectory, "diagnostic-queue.json");

    public Task ReportAsync(StoredDeviceAccess access, string severity, string category, string stage, string summary, string? detail = null, string? transport = null, string? nodeId = null, CancellationToken cancellationToken = default)
    {
        // A fresh random id means every call adds a new report.
        var report = NewReport(Guid.NewGuid().ToString("N"), severity, category, stage, summary, detail, transport, nodeId);
        return EnqueueAndFlushAsync(access, report, cancellationToken);
    }

    public async Task ReportLastCrashIfRecentAsync(StoredDeviceAccess access, CancellationToken cancellationToken = default)
    {
        var crash = WindowsDiagnosticLog.ReadLastCrash(12000);
        // Skips when the log shows no crash or marks it as historical.
        if (crash == "none" || crash.StartsWith("historical=true", StringComparison.OrdinalIgnoreCase))
            return;
        // The id comes from the SHA-256 of the crash text, so the same crash seen again matches
        // the still-queued entry and is not added twice. The 64 hex characters are cut to 32 after
        // the "wincrash-" prefix.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(crash))).ToLowerInvariant();
        var report = NewReport("wincrash-" + hash[..32], "crash", "app", "previous_process_crash", "Предыдущий запуск Windows-клиента завершился аварийно.", crash, string.Empty, string.Empty);
        await EnqueueAndFlushAsync(access, report, cancellationToken);
    }

    public async Task FlushAsync(StoredDeviceAccess access, CancellationToken cancellationToken = default)
    {
        // The wait sits outside try, so a cancelled wait never releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await FlushLockedAsync(access, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnqueueAndFlushAsync(StoredDeviceAccess access, ClientDiagnosticRequest report, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var queue = LoadQueue();
            // Duplicate ids are ignored, and the existing entry keeps its place.
            if (!queue.Any(item => string.Equals(item.ReportId, report.ReportId, StringComparison.Ordinal)))
                queue.Add(report);
            // With 20 queued plus a new one, the count is 21, so RemoveRange(0, 1) drops the
            // oldest.
            if (queue.Count > MaxQueuedReports)
                queue.RemoveRange(0, queue.Count - MaxQueuedReports);
            // Saved before sending so the report survives if the send never finishes.
            SaveQueue(queue);
            // Passes the in-memory list so the flush does not re-read the file.
            await FlushLockedAsync(access, cancellationToken, queue);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task FlushLockedAsync(StoredDeviceAccess access, CancellationToken cancellationToken, List<ClientDiagnosticRequest>? queue = null)
    {
        queue ??= LoadQueue();
        var changed = false;
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SendResult result;
            // Any exception, including cancellation, timeout or network failure, ends the pass and
            // leaves the report at the head for a later flush.
            try { result = await SendAsync(access, queue[0], cancellationToken); }
            catch { break; }
            // Sent and Drop both remove the report. RetryLater halts the loop so nothing behind it
            // jumps ahead.
            if (result == SendResult.RetryLater) break;
            queue.RemoveAt(0);
            changed = true;
        }
        // The file is rewritten only when something was removed.
        if (changed) SaveQueue(queue);
    }

    private async Task<SendResult> SendAsync(StoredDeviceAccess access, ClientDiagnosticRequest report, CancellationToken cancellationToken)
    {
        // A relative or non-HTTPS service URL can never succeed, so the report is dropped instead
        // of blocking the queue.
        if (!Uri.TryCreate(access.ServiceUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            return SendResult.Drop;
        var payload = JsonSerializer.SerializeToUtf8Bytes(report, Json);
        // The leading slash replaces any path in the base, so only the scheme, host and port of
        // ServiceUrl are used.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/api/v3/tunnel/client-diagnostic"));
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", access.VpnToken);
        request.Content = new ByteArrayContent(payload);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await _http.SendAsync(request, cancellationToken);
        // 204 is the only success status.
        if (response.StatusCode == HttpStatusCode.NoContent) return SendResult.Sent;
        if (response.StatusCode == HttpStatusCode.TooManyRequests) return SendResult.RetryLater;
        // The server would reject these statuses again for the same body, so the report is
        // dropped. Every other status, including other 2xx and 5xx, keeps it for retry.
        return response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.RequestEntityTooLarge
            ? SendResult.Drop
            : SendResult.RetryLater;
    }

    private static ClientDiagnosticRequest NewReport(string reportId, string severity, string category, string stage, string summary, string? detail, string? transport, string? nodeId)
    {
        var tail = WindowsDiagnosticLog.ReadTail(120, 20000);
        var chain = BuildTransitionChain(tail);
        // The order is caller detail, then the transition chain, the marker and the raw tail, with
        // blank parts skipped. With no detail and no matching lines, the text starts at the
        // marker.
        var combinedDetail = string.Join(Environment.NewLine, new[] { detail ?? string.Empty, chain, "--- recent log ---", tail }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return new ClientDiagnosticRequest
        {
            ReportId = reportId,
            Platform = "windows",
            VersionCode = AppInfo.VersionCode,
            VersionName = AppInfo.VersionName,
            Severity = NormalizeSeverity(severity),
            Category = SafeIdentifier(category, 32, "client"),
            Stage = SafeIdentifier(stage, 96, "unknown"),
            Transport = SafeIdentifier(transport, 32, string.Empty),
            NodeId = SafeIdentifier(nodeId, 96, string.Empty),
            Summary = Sanitize(summary, 500),
            Detail = Sanitize(combinedDetail, 24000),
            OccurredAt = DateTimeOffset.UtcNow.ToString("O"),
        };
    }

    private static string BuildTransitionChain(string tail)
    {
        if (string.IsNullOrWhiteSpace(tail)) return string.Empty;
        // These are case-insensitive substring matches, so "Disconnected" matches "connect".
        string[] keywords = { "connect", "direct", "relay", "hysteria", "recovery", "recover", "switch", "timeout", "failed", "fatal", "probe", "route", "runtime_stage" };
        var lines = tail.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => keywords.Any(keyword => line.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .TakeLast(14)
            .ToArray();
        return lines.Length == 0 ? string.Empty : "--- transition chain ---" + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static List<ClientDiagnosticRequest> LoadQueue()
    {
        try
        {
            // A missing or unreadable file, or a file that is not valid JSON, yields an empty
            // queue. Entries without an id are discarded, and only the newest 20 are kept.
            if (!File.Exists(QueuePath)) return new List<ClientDiagnosticRequest>();
            return JsonSerializer.Deserialize<List<ClientDiagnosticRequest>>(File.ReadAllBytes(QueuePath), Json)
                ?.Where(item => !string.IsNullOrWhiteSpace(item.ReportId)).TakeLast(MaxQueuedReports).ToList() ?? new List<ClientDiagnosticRequest>();
        }
        catch { return new List<ClientDiagnosticRequest>(); }
    }

    private static void SaveQueue(List<ClientDiagnosticRequest> queue)
    {
        try
        {
            Directory.CreateDirectory(WindowsDiagnosticLog.LogDirectory);
            // Writing to a temp file and then moving it leaves the previous queue intact if the
            // write fails partway.
            var temp = QueuePath + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(queue, Json));
            File.Move(temp, QueuePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// " Warning " becomes "warning"; any other value, such as "info", becomes "error".
    /// </summary>
    private static string NormalizeSeverity(string value) => value.Trim().ToLowerInvariant() is "crash" or "warning" ? value.Trim().ToLowerInvariant() : "error";

    private static string SafeIdentifier(string? value, int maxLength, string fallback)
    {
        // Trims, keeps letters, digits and . _ - :, then caps the length. For example, "relay
        // node#1" becomes "relaynode1". An empty result falls back.
        var result = new string((value ?? string.Empty).Trim().Where(ch => char.IsLetterOrDigit(ch) || ch is '.' or '_' or '-' or ':').Take(maxLength).ToArray());
        return result.Length == 0 ? fallback : result;
    }

    private static string Sanitize(string? value, int maxLength)
    {
        // Null characters are removed before matching.
        var text = (value ?? string.Empty).Replace("\0", string.Empty);
        // Bearer tokens are replaced before the key=value pass.
        text = BearerToken.Replace(text, "Bearer <redacted>");
        text = SecretAssignment.Replace(text, "$1=<redacted>");
        text = Ssid.Replace(text, "ssid=<redacted>");
        // Always writes drive C, whatever drive letter matched.
        text = UserPath.Replace(text, @"C:\Users\<redacted>");
        text = Email.Replace(text, "<redacted-email>");
        text = text.Trim();
        // The length limit applies to the already redacted text.
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// Sent and Drop remove the report from the queue; RetryLater keeps it and ends the flush.
    /// </summary>
    private enum SendResult { Sent, RetryLater, Drop }

    /// <summary>
    /// The wire and queue-file shape, with snake_case names set by attributes.
    /// </summary>
    private sealed class ClientDiagnosticRequest
    {
        [JsonPropertyName("report_id")] public string ReportId { get; set; } = string.Empty;
        [JsonPropertyName("platform")] public string Platform { get; set; } = "windows";
        [JsonPropertyName("version_code")] public long VersionCode { get; set; }
        [JsonPropertyName("version_name")] public string VersionName { get; set; } = string.Empty;
        [JsonPropertyName("severity")] public string Severity { get; set; } = "error";
        [JsonPropertyName("category")] public string Category { get; set; } = "client";
        [JsonPropertyName("stage")] public string Stage { get; set; } = "unknown";
        [JsonPropertyName("transport")] public string Transport { get; set; } = string.Empty;
        [JsonPropertyName("node_id")] public string NodeId { get; set; } = string.Empty;
        [JsonPropertyName("summary")] public string Summary { get; set; } = string.Empty;
        [JsonPropertyName("detail")] public string Detail { get; set; } = string.Empty;
        [JsonPropertyName("occurred_at")] public string OccurredAt { get; set; } = string.Empty;
    }
}
