/*
 * Exercises the client update path: validating a release against the master origin and the running
 * version, ordering download candidates, downloading with fallback and hash checks, persisting
 * local update state, and deciding whether an installer's signer is allowed. Release builds a
 * baseline that passes validation, one version ahead, with the SHA-256 and size of a random
 * installer. Each refusal case changes one field through a record with-expression. Downloads go
 * through StubHandler, which records every request so that the headers of each attempt can be
 * checked.
 */
using System.Net;
using System.Security.Cryptography;
using ObriNix.Windows.Updates;
using Xunit;
using static ObriNix.Windows.Tests.TestSupport;

namespace ObriNix.Windows.Tests.App;

public class ClientUpdateTests
{
    private static readonly Uri Master = new("https://vpn-service.example");
    /// <summary>
    /// Release derives its hex SHA-256 and length from these random bytes, so any altered body
    /// fails the hash check while keeping the same size.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);

    private static ClientUpdateRelease Release(params string[] mirrors) => new(
        9, "windows", AppInfo.VersionCode + 1, "0.8.93", Convert.ToHexString(SHA256.HashData(Installer)), Installer.Length,
        false, null, "2026-12-01", "https://vpn-service.example/api/v3/client-update/download?id=9", mirrors);

    [Fact]
    public void ValidateReleaseAcceptsOnlyANewerWindowsReleaseFromTheTrustedOrigin()
    {
        ClientUpdateClient.ValidateRelease(Master, Release(), AppInfo.VersionCode);
        // A DownloadUrl on a subdomain of the master host is accepted too, while another host,
        // another port, another id, an extra query parameter or another path are refused below.
        ClientUpdateClient.ValidateRelease(Master, Release() with { DownloadUrl = "https://api.vpn-service.example/api/v3/client-update/download?id=9" }, AppInfo.VersionCode);

        // Each entry breaks exactly one rule: a version not newer than the running one, a non-hex
        // or short hash, a size one byte over the limit, the wrong platform, or a download URL
        // that differs from the expected one in host, port, release id, query or path.
        ClientUpdateRelease[] refused =
        [
            Release() with { VersionCode = AppInfo.VersionCode },
            Release() with { Sha256 = new string('g', 64) },
            Release() with { Sha256 = "abcd" },
            Release() with { SizeBytes = ClientUpdateClient.MaxInstallerBytes + 1 },
            Release() with { Platform = "android" },
            Release() with { DownloadUrl = "https://evil.example/api/v3/client-update/download?id=9" },
            Release() with { DownloadUrl = "https://vpn-service.example:8443/api/v3/client-update/download?id=9" },
            Release() with { DownloadUrl = "https://vpn-service.example/api/v3/client-update/download?id=10" },
            Release() with { DownloadUrl = "https://vpn-service.example/api/v3/client-update/download?id=9&x=1" },
            Release() with { DownloadUrl = "https://vpn-service.example/files/setup.exe?id=9" },
        ];
        foreach (var release in refused)
        {
            Assert.Throws<InvalidOperationException>(() => ClientUpdateClient.ValidateRelease(Master, release, AppInfo.VersionCode));
        }
    }

    [Fact]
    public void CandidatesKeepTrustedMirrorsInOrderAndTheMasterLast()
    {
        // The expected output shows that two mirrors differing only in host case collapse to one,
        // and that the lookalike host, the other path, the query string, the extra port and the
        // plain http entry are all dropped.
        var candidates = ClientUpdateClient.TrustedDownloadCandidates(Master, Release(
            "https://cdn.vpn-service.example/rendaren-client/setup-9.exe",
            "https://CDN.vpn-service.example/rendaren-client/setup-9.exe",
            "https://evilvpn-service.example/rendaren-client/setup-9.exe",
            "https://cdn.vpn-service.example/other/setup-9.exe",
            "https://cdn.vpn-service.example/rendaren-client/setup-9.exe?v=1",
            "https://cdn.vpn-service.example:8443/rendaren-client/setup-9.exe",
            "http://vpn-service.example/rendaren-client/setup-9.exe",
            "https://eu.vpn.staging-master.example/rendaren-client/setup-9.exe",
            "https://vpn-service.example/rendaren-client/setup-9.exe"));

        // The release's own DownloadUrl comes last, after the kept mirrors in their given order.
        Assert.Equal(
            [
                "https://cdn.vpn-service.example/rendaren-client/setup-9.exe",
                "https://eu.vpn.staging-master.example/rendaren-client/setup-9.exe",
                "https://vpn-service.example/rendaren-client/setup-9.exe",
                "https://vpn-service.example/api/v3/client-update/download?id=9",
            ],
            candidates.Select(uri => uri.ToString()));
    }

    [Fact]
    public async Task DownloadFallsBackToTheMasterAndChecksTheHash()
    {
        // Hosts starting with cdn. get a 404, so the mirror attempt fails and the client must fall
        // back to the master URL, which serves the real bytes.
        var handler = new StubHandler(request => request.RequestUri!.Host.StartsWith("cdn.")
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        using var client = new ClientUpdateClient(handler);
        var progress = new List<ClientUpdateProgress>();

        var installer = await client.DownloadAsync(Service, Token, Release("https://cdn.vpn-service.example/rendaren-client/s.exe"), new SyncProgress(progress.Add));

        Assert.Equal(Installer, File.ReadAllBytes(installer.Path));
        Assert.Equal((9L, AppInfo.VersionCode + 1), (installer.ReleaseId, installer.VersionCode));
        // The token header is missing from the mirror request but present on the master request,
        // so the token is not sent to the mirror.
        Assert.False(handler.Seen[0].Request.Headers.Contains("X-RENDAREN-Token"));
        Assert.Equal(Token, handler.Seen[1].Request.Headers.GetValues("X-RENDAREN-Token").Single());
        // The last progress report must be the Verified stage at 100 percent, which means it comes
        // after the hash check.
        Assert.Equal(ClientUpdateStage.Verified, progress[^1].Stage);
        Assert.Equal(100, progress[^1].Percent);
    }

    [Fact]
    public async Task DownloadRefusesAHashMismatchAndAnOversizeBody()
    {
        // Flipping every bit of the first byte keeps the length but changes the SHA-256, which
        // isolates the hash check from the size check.
        var tampered = (byte[])Installer.Clone();
        tampered[0] ^= 0xFF;
        using var wrongHash = new ClientUpdateClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(tampered) }));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wrongHash.DownloadAsync(Service, Token, Release()));
        Assert.Contains("SHA-256 does not match", error.Message);

        // A body without a length header is cut off while streaming.
        using var oversize = new ClientUpdateClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StreamContent(new NonSeekableStream(new byte[Installer.Length + 1])),
        }));
        // The body is one byte longer than SizeBytes and cannot seek, so no length is known up
        // front and the limit has to trip during the copy.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => oversize.DownloadAsync(Service, Token, Release()));
        Assert.Contains("larger than the release allows", error.Message);
        // After both failures, no partial .part file may remain in the update download folder
        // under local app data.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN Tunnel", "client-updates");
        Assert.Empty(Directory.GetFiles(downloads, "*.part"));
    }

    [Fact]
    public void StateStoreRoundTripsAndClearsThePendingRelease()
    {
        // Save and Load go through the same store, and ClearPending zeroes the pending release id
        // and version code while keeping the snooze time.
        var store = new ClientUpdateStateStore();
        var snooze = DateTimeOffset.UtcNow.AddHours(1);
        store.Save(new ClientUpdateLocalState { LastCheckUtc = snooze.AddHours(-2), SnoozeUntilUtc = snooze, PendingReleaseId = 9, PendingVersionCode = 80093 });

        var loaded = store.Load();
        Assert.Equal((snooze, 9L, 80093L), (loaded.SnoozeUntilUtc, loaded.PendingReleaseId, loaded.PendingVersionCode));
        store.ClearPending(loaded);
        var cleared = store.Load();

        Assert.Equal((snooze, 0L, 0L), (cleared.SnoozeUntilUtc, cleared.PendingReleaseId, cleared.PendingVersionCode));
    }

    [Fact]
    public void SignerIsAllowedByPinOrByExactSubjectWithFullTrust()
    {
        // Both codes are passed as the chain status argument; the asserts show that the first
        // still allows a pinned signer and the second does not.
        const int untrustedRoot = unchecked((int)0x800B0109);
        const int badSignature = unchecked((int)0x80096010);
        // The pinned thumbprint is lower-cased and has a space inserted after two characters, so
        // the pin match must ignore case and whitespace.
        var pinned = AuthenticodeUpdateVerifier.CurrentSignerThumbprint.ToLowerInvariant().Insert(2, " ");

        Assert.True(AuthenticodeUpdateVerifier.IsSignerAllowed(pinned, "CN=Anyone", untrustedRoot, ""));
        Assert.False(AuthenticodeUpdateVerifier.IsSignerAllowed(pinned, "CN=Anyone", badSignature, ""));
        // An unpinned thumbprint passes with status 0 and a subject equal to the expected one
        // after trimming and ignoring case; a non-zero status, or the public signer subject given
        // as the expected one, is refused.
        Assert.True(AuthenticodeUpdateVerifier.IsSignerAllowed("00", " cn=TunFox ", 0, "CN=TunFox"));
        Assert.False(AuthenticodeUpdateVerifier.IsSignerAllowed("00", "CN=TunFox", untrustedRoot, "CN=TunFox"));
        Assert.False(AuthenticodeUpdateVerifier.IsSignerAllowed("00", "CN=TunFox", 0, AuthenticodeUpdateVerifier.PublicSignerSubject));
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which posts to a captured context, so the
    /// list is complete when DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<ClientUpdateProgress> report) : IProgress<ClientUpdateProgress>
    {
        public void Report(ClientUpdateProgress value) => report(value);
    }

    /// <summary>
    /// CanSeek is false so StreamContent cannot compute a length, and the body is sent without a
    /// Content-Length.
    /// </summary>
    private sealed class NonSeekableStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
    }
}
