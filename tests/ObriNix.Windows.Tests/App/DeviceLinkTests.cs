/*
 * Checks device pairing in three parts. DeviceIdentity signs a registration with a key that
 * persists across instances. DeviceLinkClient posts the pairing code and registration and parses
 * the answer, and DeviceAccessStore saves, loads and clears the result. Refusal cases cover a
 * non-https service URL, an error status, a blank code and an answer whose service URL is not
 * https.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ObriNix.Windows.Core.Auth;
using ObriNix.Windows.Device;
using Xunit;
using static ObriNix.Windows.Tests.TestSupport;

namespace ObriNix.Windows.Tests.App;

public class DeviceLinkTests
{
    /// <summary>
    /// Imports the SubjectPublicKeyInfo from the registration and checks the signature over
    /// SignedData with ECDSA and SHA-256, so a change to any signed field makes it return false.
    /// </summary>
    private static bool Verifies(DeviceRegistration registration)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(registration.PublicKey), out _);
        return key.VerifyData(registration.SignedData(), Convert.FromBase64String(registration.Signature), HashAlgorithmName.SHA256);
    }

    [Fact]
    public void RegistrationIsSignedWithOneKeptKey()
    {
        var identity = new DeviceIdentity();

        var first = identity.CreateSignedRegistration();
        // A second DeviceIdentity yields the same public key, which shows the key is kept rather
        // than made anew for each instance.
        var second = new DeviceIdentity().CreateSignedRegistration();

        Assert.Equal("windows", first.Platform);
        Assert.Equal(Environment.MachineName, first.DeviceName);
        Assert.True(Verifies(first));
        Assert.Equal(first.PublicKey, second.PublicKey);
        // Changing the device name or the timestamp breaks verification, so both are covered by
        // the signed data; a fresh P-256 key cannot verify the signature either.
        Assert.False(Verifies(first with { DeviceName = "other-pc" }));
        Assert.False(Verifies(first with { Timestamp = first.Timestamp + 1 }));
        Assert.False(Verifies(first with { PublicKey = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()) }));
    }

    [Fact]
    public async Task PairingPostsCodeAndRegistrationAndTheAccessIsStored()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK,
            $$"""{"device_id":"42","service_url":"https://api.vpn-service.example","vpn_token":" {{Token}} "}"""));
        var registration = new DeviceIdentity().CreateSignedRegistration();
        var store = new DeviceAccessStore();
        using var client = new DeviceLinkClient(Service, handler);

        var paired = await client.PairAsync(registration, " 123-456 ");
        store.Save(paired);
        var access = store.Load();

        // Exactly one request must go out, to the pair endpoint under the service URL, carrying
        // the trimmed code and the registration's signature.
        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal(Service + "/api/v3/device/pair", request.RequestUri!.ToString());
        using var sent = JsonDocument.Parse(body);
        Assert.Equal("123-456", sent.RootElement.GetProperty("pairing_code").GetString());
        Assert.Equal(registration.Signature, sent.RootElement.GetProperty("registration").GetProperty("signature").GetString());
        Assert.Equal(new ObriNix.Windows.Models.StoredDeviceAccess("42", "https://api.vpn-service.example", Token), access);

        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task PairingRefusesBadInputAndUnusableAnswers()
    {
        Assert.Throws<ArgumentException>(() => new DeviceLinkClient("http://vpn-service.example"));
        var registration = new DeviceIdentity().CreateSignedRegistration();
        using var refused = new DeviceLinkClient(Service, new StubHandler(_ => Json(HttpStatusCode.Gone, "  code expired \n")));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => refused.PairAsync(registration, "1"));
        // The message holds the status code and the response body trimmed of its spaces and
        // newline.
        Assert.Equal("Pairing HTTP 410: code expired", error.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => refused.PairAsync(registration, " "));

        using var insecure = new DeviceLinkClient(Service, new StubHandler(_ => Json(HttpStatusCode.OK,
            $$"""{"device_id":"42","service_url":"http://api.vpn-service.example","vpn_token":"{{Token}}"}""")));
        // An http service_url in the answer is refused even though the status is 200.
        await Assert.ThrowsAsync<InvalidOperationException>(() => insecure.PairAsync(registration, "1"));
    }
}
