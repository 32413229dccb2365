/*
 * Talks to the update service over HTTPS to find, report on and fetch newer Windows installers.
 * CheckAsync posts the running version and, unless the service answers 204, deserializes a release
 * and passes it through ValidateRelease, which ties the download URL to the service origin and the
 * release id. DownloadAsync then tries trusted mirrors and finally the release's own download URL,
 * streaming each into a partial file while counting bytes and hashing. The file is moved into
 * place only when its size and SHA-256 match. RecordEventAsync reports events for a release, and
 * one HttpClient owned by the instance serves every call until Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Updates;

/// <summary>The steps of fetching an installer, in order.</summary>
public enum ClientUpdateStage
{
    /// <summary>
    /// Reported at zero and then with the running byte count as each chunk is written; sent at zero
    /// again when a further candidate starts.
    /// </summary>
    Downloading,
    /// <summary>
    /// Reported once the whole body has been read, before the size and hash comparison.
    /// </summary>
    Verifying,
    /// <summary>
    /// Reported only after the file has been moved to its final name.
    /// </summary>
    Verified,
}

/// <summary>
/// Keeps one HttpClient for the instance's lifetime; the validation helpers are static, so they can
/// be used without a client.
/// </summary>
public sealed class ClientUpdateClient : IDisposable
{
    /// <summary>
    /// 300 MiB, that is 314,572,800 bytes; it bounds both the declared release size and the bytes
    /// read during a download.
    /// </summary>
    public const long MaxInstallerBytes = 300L * 1024L * 1024L;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching when reading a release; the
    /// request classes below set their snake_case names explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Ordinal lookup, so it depends on RecordEventAsync trimming and lowercasing the name first.
    /// </summary>
    private static readonly HashSet<string> AllowedEvents = new(StringComparer.Ordinal)
    {
        "download_started",
        "download_failed",
        "verified",
        "verify_failed",
        "install_prompted",
        "installed",
    };

    private readonly HttpClient _http;

    public ClientUpdateClient(HttpMessageHandler? handler = null)
    {
        // A supplied handler is disposed together with the client, as HttpClient does by default.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The same 12-second limit applies to checks, events and each download request.
        _http.Timeout = TimeSpan.FromSeconds(12);
    }

    public async Task<ClientUpdateRelease?> CheckAsync(
        string serviceUrl,
        string vpnToken,
        CancellationToken cancellationToken = default)
    {
        var service = RequireServiceUri(serviceUrl);
        var token = RequireToken(vpnToken);
        var request = new ClientUpdateCheckRequest
        {
            Platform = "windows",
            VersionCode = AppInfo.VersionCode,
            VersionName = AppInfo.VersionName,
        };
        // A relative path starting with "/" replaces any path in the service URL, so only its
        // scheme, host and port are kept.
        using var httpRequest = BuildOctetStreamJsonRequest(
            HttpMethod.Post,
            new Uri(service, "/api/v3/tunnel/client-update"),
            token,
            request);
        using var response = await _http.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // 204 means there is no newer release for this version, so the caller gets null instead of
        // an exception.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            // Server text becomes the exception message only after Safe flattens it to one line of
            // at most 255 characters.
            var detail = Safe(await response.Content.ReadAsStringAsync(cancellationToken));
            throw new HttpRequestException(
                string.IsNullOrWhiteSpace(detail)
                    ? $"Update HTTP {(int)response.StatusCode}"
                    : detail,
                null,
                response.StatusCode);
        }

        // A JSON null body deserializes to null and becomes an exception here, so a non-null
        // return has always passed ValidateRelease.
        var release = await JsonSerializer.DeserializeAsync<ClientUpdateRelease>(
            await response.Content.ReadAsStreamAsync(cancellationToken),
            Json,
            cancellationToken) ?? throw new InvalidOperationException("MASTER returned an empty Windows update response.");
        // Compared with the running build, so a response for the same or an older build is
        // rejected.
        ValidateRelease(service, release, AppInfo.VersionCode);
        return release;
    }

    public async Task RecordEventAsync(
        string serviceUrl,
        string vpnToken,
        long releaseId,
        string eventName,
        string detail = "",
        CancellationToken cancellationToken = default)
    {
        var service = RequireServiceUri(serviceUrl);
        var token = RequireToken(vpnToken);
        // Example: " Verified " becomes "verified" and is accepted, while a null name becomes
        // empty and is rejected, as is a release id of zero or less.
        var safeEvent = (eventName ?? string.Empty).Trim().ToLowerInvariant();
        if (releaseId <= 0 || !AllowedEvents.Contains(safeEvent))
        {
            throw new ArgumentException("Unsupported client update event.", nameof(eventName));
        }

        var request = new ClientUpdateEventRequest
        {
            ReleaseId = releaseId,
            CurrentVersionCode = AppInfo.VersionCode,
            Event = safeEvent,
            Detail = Safe(detail),
        };
        using var httpRequest = BuildOctetStreamJsonRequest(
            HttpMethod.Post,
            new Uri(service, "/api/v3/tunnel/client-update-event"),
            token,
            request);
        using var response = await _http.SendAsync(httpRequest, cancellationToken);
        // Only 204 counts as success; any other status, including 200, falls through to the
        // exception.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return;
        }

        var detailText = Safe(await response.Content.ReadAsStringAsync(cancellationToken));
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(detailText)
                ? $"Update event HTTP {(int)response.StatusCode}"
                : detailText,
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Throws on the first rule that fails and returns nothing on success. Example with ReleaseId
    /// 42: the download URL must be HTTPS, accepted by IsTrustedMasterOrigin, have exactly the
    /// download path and the query "?id=42", and have no fragment.
    /// </summary>
    public static void ValidateRelease(
        Uri trustedService,
        ClientUpdateRelease release,
        long currentVersionCode)
    {
        if (release.ReleaseId <= 0)
        {
            throw new InvalidOperationException("Windows update has an invalid release id.");
        }

        if (!string.Equals(release.Platform?.Trim(), "windows", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("MASTER returned an update for another platform.");
        }

        // Example: a client at version 120 rejects a release of 120 and accepts 121.
        if (release.VersionCode <= currentVersionCode)
        {
            throw new InvalidOperationException("MASTER returned a Windows update that is not newer than this client.");
        }

        // A null name counts as empty, so the trimmed name must be 1 to 64 characters long.
        if ((release.VersionName ?? string.Empty).Trim().Length is < 1 or > 64)
        {
            throw new InvalidOperationException("Windows update version is invalid.");
        }

        var sha = release.Sha256?.Trim() ?? string.Empty;
        // Exactly 64 hex characters of either case; DownloadAsync compares the computed hash
        // ignoring case.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Windows update SHA-256 is invalid.");
        }

        if (release.SizeBytes is <= 0 || release.SizeBytes > MaxInstallerBytes)
        {
            throw new InvalidOperationException("Windows update installer size is invalid.");
        }

        if (!Uri.TryCreate(release.DownloadUrl?.Trim(), UriKind.Absolute, out var downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Windows update download URL must use HTTPS.");
        }

        // Both hosts must be HTTPS. A different host is accepted only when both sides are on port
        // 443 and both are named in IsKnownRenroTiaMaster.
        if (!IsTrustedMasterOrigin(trustedService, downloadUri))
        {
            throw new InvalidOperationException("Windows update download URL is outside the trusted RenroTia MASTER origins.");
        }

        if (!string.Equals(
                downloadUri.AbsolutePath,
                "/api/v3/client-update/download",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Windows update download path is not trusted.");
        }

        // Ordinal equality of the whole query, so "?id=42&x=1" or "?ID=42" is rejected for release
        // 42.
        if (!string.Equals(
                downloadUri.Query,
                $"?id={release.ReleaseId}",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Windows update download release id does not match metadata.");
        }

        if (!string.IsNullOrEmpty(downloadUri.Fragment))
        {
            throw new InvalidOperationException("Windows update download URL must not contain a fragment.");
        }
    }

    /// <summary>
    /// Returns mirrors in their listed order with the release's own download URL last, which is the
    /// order DownloadAsync tries them. The release must have passed ValidateRelease, because
    /// DownloadUrl is parsed here without a check.
    /// </summary>
    public static IReadOnlyList<Uri> TrustedDownloadCandidates(
        Uri trustedService,
        ClientUpdateRelease release)
    {
        const int MaxMirrorCandidates = 16;
        var candidates = new List<Uri>();
        // Only the first 16 raw entries are looked at, before any filtering, so invalid entries
        // still use up places; a null list gives no mirrors.
        foreach (var raw in release.DownloadUrls?.Take(MaxMirrorCandidates) ?? [])
        {
            // Duplicates are detected by comparing the absolute URI, ignoring case.
            if (Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var mirror) &&
                IsTrustedMirror(trustedService, mirror) &&
                !candidates.Any(existing => Uri.Compare(
                    existing,
                    mirror,
                    UriComponents.AbsoluteUri,
                    UriFormat.SafeUnescaped,
                    StringComparison.OrdinalIgnoreCase) == 0))
            {
                candidates.Add(mirror);
            }
        }

        var master = new Uri(release.DownloadUrl);
        // A mirror needs the mirror path prefix and no query, so for a validated release this test
        // never matches the service URL, and that URL is always added.
        if (!candidates.Any(existing =>
                SameOrigin(existing, master) &&
                string.Equals(existing.PathAndQuery, master.PathAndQuery, StringComparison.Ordinal)))
        {
            candidates.Add(master);
        }

        return candidates;
    }

    /// <summary>
    /// Fetches a release that CheckAsync accepted. The trusted candidates are tried in order; each
    /// one streams to a file under the local "RENDAREN Tunnel/client-updates" folder and must match
    /// the release's size and SHA-256. The Authenticode check is the caller's, before any launch.
    /// </summary>
    public async Task<VerifiedClientInstaller> DownloadAsync(
        string serviceUrl,
        string vpnToken,
        ClientUpdateRelease release,
        IProgress<ClientUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var service = RequireServiceUri(serviceUrl);
        var token = RequireToken(vpnToken);
        // The smaller of the declared size and the cap; after ValidateRelease both are the same
        // value.
        var limit = Math.Min(release.SizeBytes, MaxInstallerBytes);
        Directory.CreateDirectory(DownloadDirectory);
        // One file name per release id, so a later download of the same release replaces the
        // earlier file at the final move.
        var target = Path.Combine(DownloadDirectory, $"TunFox-Setup-{release.ReleaseId}.exe");
        // All candidates share this partial path; FileMode.Create truncates whatever an earlier
        // attempt left there.
        var partial = target + ".part";
        Exception? lastError = null;
        foreach (var candidate in TrustedDownloadCandidates(service, release))
        {
            try
            {
                progress?.Report(new ClientUpdateProgress(ClientUpdateStage.Downloading, 0, release.SizeBytes));
                using var request = new HttpRequestMessage(HttpMethod.Get, candidate);
                // Mirrors are static files; only the service itself gets the token.
                if (IsTrustedMasterOrigin(service, candidate))
                {
                    request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
                }

                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Update download HTTP {(int)response.StatusCode}", null, response.StatusCode);
                }

                // A missing Content-Length is null, and the lifted comparison is then false, so
                // such responses go on to the streaming check.
                if (response.Content.Headers.ContentLength > limit)
                {
                    throw new InvalidDataException("Windows update installer is larger than the release allows.");
                }

                long length = 0;
                string sha;
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
                await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        length += read;
                        // Counted while streaming as well, since a body may carry no length.
                        if (length > limit)
                        {
                            throw new InvalidDataException("Windows update installer is larger than the release allows.");
                        }

                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        progress?.Report(new ClientUpdateProgress(ClientUpdateStage.Downloading, length, release.SizeBytes));
                    }

                    // Upper-case hex; the same string is returned in VerifiedClientInstaller.
                    sha = Convert.ToHexString(hash.GetHashAndReset());
                }

                progress?.Report(new ClientUpdateProgress(ClientUpdateStage.Verifying, length, release.SizeBytes));
                // A body shorter than declared fails here even though it stayed under the limit.
                if (length != release.SizeBytes)
                {
                    throw new InvalidDataException("Windows update installer size does not match the release.");
                }

                if (!string.Equals(sha, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Windows update installer SHA-256 does not match the release.");
                }

                // Overwrites any installer already saved under this release's name.
                File.Move(partial, target, true);
                progress?.Report(new ClientUpdateProgress(ClientUpdateStage.Verified, length, release.SizeBytes));
                return new VerifiedClientInstaller(target, release.ReleaseId, release.VersionCode, sha);
            }
            catch (Exception error) when (
                error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException &&
                !cancellationToken.IsCancellationRequested)
            {
                // The next candidate is tried; a partial file is never left to be launched.
                lastError = error;
                // File.Delete does not throw when the file is absent, so a failure before the file
                // was opened is handled the same way. Other exception types, and any exception
                // after the caller's token is cancelled, are not caught and leave the loop at
                // once.
                File.Delete(partial);
            }
        }

        // Reached after every candidate has failed with a caught error; the last error is kept as
        // the inner exception and its message is flattened by Safe.
        throw new InvalidOperationException(
            "Windows update download failed: " + Safe(lastError?.Message ?? string.Empty),
            lastError);
    }

    /// <summary>
    /// Under the user's local application data folder; DownloadAsync creates it on each call.
    /// </summary>
    private static string DownloadDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENDAREN Tunnel",
        "client-updates");

    private static bool IsTrustedMirror(Uri trustedService, Uri mirror)
    {
        // Mirrors must be HTTPS on the default port, with no query or fragment.
        if (mirror.Scheme != Uri.UriSchemeHttps ||
            !mirror.IsDefaultPort ||
            !string.IsNullOrEmpty(mirror.Query) ||
            !string.IsNullOrEmpty(mirror.Fragment))
        {
            return false;
        }

        var trustedHost = trustedService.Host.Trim().ToLowerInvariant();
        var mirrorHost = mirror.Host.Trim().ToLowerInvariant();
        // Example: for a service host api.host, both api.host and files.api.host pass, but host
        // alone does not, because only the exact host or its subdomains match.
        var sameExplicitOrigin = string.Equals(mirrorHost, trustedHost, StringComparison.OrdinalIgnoreCase) ||
            mirrorHost.EndsWith("." + trustedHost, StringComparison.OrdinalIgnoreCase);
        // In addition, a service on a host from the known master list accepts mirrors under one
        // fixed staging domain suffix.
        var knownRenroTiaStagingMirror = IsKnownRenroTiaMaster(trustedHost) &&
            mirrorHost.EndsWith(".vpn.staging-master.example", StringComparison.OrdinalIgnoreCase);
        if (!sameExplicitOrigin && !knownRenroTiaStagingMirror)
        {
            return false;
        }

        // Checked last and case-sensitive, so a mirror with the right host but any other path is
        // refused.
        return mirror.AbsolutePath.StartsWith("/rendaren-client/", StringComparison.Ordinal);
    }

    public static Uri RequireServiceUri(string serviceUrl)
    {
        // Trailing slashes are trimmed before parsing; the URL must be absolute HTTPS with a
        // non-blank host.
        if (!Uri.TryCreate((serviceUrl ?? string.Empty).Trim().TrimEnd('/'), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException("MASTER service URL must use HTTPS.", nameof(serviceUrl));
        }

        return uri;
    }

    private static string RequireToken(string vpnToken)
    {
        var safeToken = (vpnToken ?? string.Empty).Trim();
        // Fewer than 16 characters after trimming counts as no token.
        if (safeToken.Length < 16)
        {
            throw new ArgumentException("VPN token is missing.", nameof(vpnToken));
        }

        return safeToken;
    }

    public static bool IsTrustedMasterOrigin(Uri trustedService, Uri candidate)
    {
        if (trustedService.Scheme != Uri.UriSchemeHttps || candidate.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // Same host ignoring case and same effective port; for example, a service on port 8443
        // accepts only candidates on 8443.
        if (SameOrigin(trustedService, candidate))
        {
            return true;
        }

        // The known list is matched against IdnHost, the ASCII form of each name, while SameOrigin
        // compares Host.
        return EffectiveHttpsPort(trustedService) == 443 &&
            EffectiveHttpsPort(candidate) == 443 &&
            IsKnownRenroTiaMaster(trustedService.IdnHost) &&
            IsKnownRenroTiaMaster(candidate.IdnHost);
    }

    private static bool IsKnownRenroTiaMaster(string hostname) =>
        string.Equals(hostname, "vpn.staging-master.example", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hostname, "api.vpn-service.example", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hostname, "vpn-service.example", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hostname, "www.vpn-service.example", StringComparison.OrdinalIgnoreCase);

    private static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        EffectiveHttpsPort(left) == EffectiveHttpsPort(right);

    /// <summary>
    /// The default port is taken as 443; every caller has already required HTTPS, so that is the
    /// matching default.
    /// </summary>
    private static int EffectiveHttpsPort(Uri uri) => uri.IsDefaultPort ? 443 : uri.Port;

    private static HttpRequestMessage BuildOctetStreamJsonRequest(
        HttpMethod method,
        Uri uri,
        string token,
        object body)
    {
        var request = new HttpRequestMessage(method, uri);
        // The token goes on every check and event request, whereas DownloadAsync adds it only for
        // master-origin candidates.
        request.Headers.TryAddWithoutValidation("X-RENDAREN-Token", token);
        request.Headers.Accept.ParseAdd("application/json");
        // The body is JSON bytes labelled application/octet-stream, while Accept asks for JSON.
        request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return request;
    }

    private static string Safe(string value)
    {
        // Example: a 300-character error with line breaks becomes one line cut to its first 255
        // characters.
        var clean = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return clean.Length <= 255 ? clean : clean[..255];
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>
    /// Body of the CheckAsync post; the version values come from AppInfo.
    /// </summary>
    private sealed class ClientUpdateCheckRequest
    {
        [JsonPropertyName("platform")]
        public string Platform { get; init; } = "windows";

        [JsonPropertyName("version_code")]
        public long VersionCode { get; init; }

        [JsonPropertyName("version_name")]
        public string VersionName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Body of the RecordEventAsync post, carrying the normalized event name and the detail after
    /// Safe.
    /// </summary>
    private sealed class ClientUpdateEventRequest
    {
        [JsonPropertyName("release_id")]
        public long ReleaseId { get; init; }

        [JsonPropertyName("current_version_code")]
        public long CurrentVersionCode { get; init; }

        [JsonPropertyName("event")]
        public string Event { get; init; } = string.Empty;

        [JsonPropertyName("detail")]
        public string Detail { get; init; } = string.Empty;
    }
}
