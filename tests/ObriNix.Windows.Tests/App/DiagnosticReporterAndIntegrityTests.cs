/*
 * Covers the diagnostic reporter's offline queue and the file integrity check.
 * ClientDiagnosticReporter keeps a report in a JSON array file in the log directory when the
 * server answers 429, resends it on FlushAsync, and drops it when the answer is 400. The sent body
 * is normalised and redacted. FileIntegrityVerifier compares files against a SHA-256 manifest and
 * reports the state of the PRI file as a semicolon-separated diagnostic string.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Diagnostics;
using ObriNix.Windows.Models;
using Xunit;
using static ObriNix.Windows.Tests.TestSupport;

namespace ObriNix.Windows.Tests.App;

public class DiagnosticReporterAndIntegrityTests
{
    private static readonly StoredDeviceAccess Access = new("42", Service, Token);
    private static string QueuePath => Path.Combine(WindowsDiagnosticLog.LogDirectory, "diagnostic-queue.json");

    /// <summary>
    /// Counts the entries in the queue file and treats a missing file as an empty queue.
    /// </summary>
    private static int Queued() =>
        File.Exists(QueuePath) ? JsonDocument.Parse(File.ReadAllText(QueuePath)).RootElement.GetArrayLength() : 0;

    [Fact]
    public async Task ReportsAreQueuedSentAndKeptOrDroppedByStatus()
    {
        // The handler lambda captures status, so changing it between calls changes the answer to
        // later requests.
        var status = HttpStatusCode.TooManyRequests;
        var handler = new StubHandler(_ => new HttpResponseMessage(status));
        using var reporter = new ClientDiagnosticReporter(handler);

        // The summary holds a secret value and a user path, and the stage and transport contain
        // slashes and spaces, so the sent body shows both redaction and normalisation.
        await reporter.ReportAsync(Access, "warning", "tunnel", "connect/fail", "password=hunter2 at C:\\Users\\ivan\\x", transport: " relay/udp ");
        Assert.Equal(1, Queued());

        status = HttpStatusCode.NoContent;
        await reporter.FlushAsync(Access);
        Assert.Equal(0, Queued());

        status = HttpStatusCode.BadRequest;
        // An unknown severity is sent as error, and the 400 answer drops the report instead of
        // queueing it.
        await reporter.ReportAsync(Access, "bogus", "tunnel", "x", "dropped");
        Assert.Equal(0, Queued());

        var (request, body) = handler.Seen[0];
        Assert.Equal("/api/v3/tunnel/client-diagnostic", request.RequestUri!.AbsolutePath);
        Assert.Equal(Token, request.Headers.GetValues("X-RENDAREN-Token").Single());
        using var sent = JsonDocument.Parse(body);
        var report = sent.RootElement;
        Assert.Equal("warning", report.GetProperty("severity").GetString());
        Assert.Equal("connectfail", report.GetProperty("stage").GetString());
        Assert.Equal("relayudp", report.GetProperty("transport").GetString());
        Assert.Equal(80092, report.GetProperty("version_code").GetInt64());
        Assert.Equal(@"password=<redacted> at C:\Users\<redacted>\x", report.GetProperty("summary").GetString());
        // The same body was sent twice, once when reported and once on flush, so a queued report
        // is resent unchanged.
        Assert.Equal(2, handler.Seen.Count(seen => seen.Body == body));
        Assert.Equal("error", JsonDocument.Parse(handler.Seen[^1].Body).RootElement.GetProperty("severity").GetString());
    }

    [Fact]
    public void IntegrityChecksTheManifestAndThePriFile()
    {
        var app = Directory.CreateTempSubdirectory("obrinix-app-").FullName;
        Directory.CreateDirectory(Path.Combine(app, "lib"));
        File.WriteAllText(Path.Combine(app, "ObriNix.Windows.dll"), "app");
        File.WriteAllText(Path.Combine(app, "lib", "core.dll"), "core");
        File.WriteAllText(Path.Combine(app, WindowsDiagnosticsConfig.RequiredProjectPriFileName), "pri");
        string Hash(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var manifest = Path.Combine(app, WindowsDiagnosticsConfig.IntegrityManifestFileName);

        // Without a manifest nothing is checked and the status is manifest_missing, while the PRI
        // file is still reported.
        Assert.Equal("status=manifest_missing;checked=0;failed=0;pri=present", FileIntegrityVerifier.Verify(app, true).ToDiagnosticString());

        // The trailing comma is accepted; keys are paths relative to the app folder with forward
        // slashes, and hashes are given as lower-case hex.
        File.WriteAllText(manifest, $$"""{"ObriNix.Windows.dll": "{{Hash("app")}}", "lib/core.dll": "{{Hash("core")}}",}""");
        Assert.Equal("status=ok;checked=2;failed=0;pri=present", FileIntegrityVerifier.Verify(app, true).ToDiagnosticString());

        File.WriteAllText(Path.Combine(app, "lib", "core.dll"), "patched");
        File.Delete(Path.Combine(app, WindowsDiagnosticsConfig.RequiredProjectPriFileName));
        // Changing one file's content and deleting the PRI file give a mismatch with one failure;
        // the second argument decides whether the names of failed files are appended.
        Assert.Equal("status=mismatch;checked=2;failed=1;pri=missing;failed_files=lib/core.dll", FileIntegrityVerifier.Verify(app, true).ToDiagnosticString());
        Assert.Equal("status=mismatch;checked=2;failed=1;pri=missing", FileIntegrityVerifier.Verify(app, false).ToDiagnosticString());

        // Manifest text that cannot be parsed gives the status manifest_invalid.
        File.WriteAllText(manifest, "not json");
        Assert.Equal("manifest_invalid", FileIntegrityVerifier.Verify(app, true).Status);
    }
}
