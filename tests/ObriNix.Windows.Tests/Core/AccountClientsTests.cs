using System.Net;
using System.Text.Json;
using ObriNix.Windows.Core.Api;
using Xunit;
using static ObriNix.Windows.Tests.TestSupport;

namespace ObriNix.Windows.Tests.Core;

public class AccountClientsTests
{
    internal const string SnapshotJson = """
        {"schema":1,"plan":"free","account_email":"a@b.example","billing_plan_code":"free","billing_plan_name":"Free",
         "billing_plan_expires_at":"","direct_carryover_remaining_bytes":0,"direct_carryover_expires_at":"",
         "access_scope":"full","registration_required_for_full_free":false,"device_id":"7","direct_rate_limit_mbps":50,
         "direct":{"enabled":true,"used_bytes":100,"limit_bytes":1000,"remaining_bytes":900,"exhausted":false,
                   "kopecks_per_gib":0,"estimated_cost_kopecks":0,"rate_limit_mbps":50},
         "relay":{"enabled":false,"used_bytes":0,"limit_bytes":null,"remaining_bytes":null,"exhausted":false,
                  "kopecks_per_gib":0,"estimated_cost_kopecks":0,"rate_limit_mbps":0},
         "balance_kopecks":5000,"direct_kopecks_per_gib":0,"relay_kopecks_per_gib":0,"low_balance_kopecks":100,
         "billing_enforced":false,"updated_at":"","cabinet_url":"https://vpn-service.example/account","top_up_url":"",
         "providers":[{"id":"card","name":"Card","default":true,"payment_methods":["card"],"saved_methods":false}],
         "direct_bytes_month":100,"relay_bytes_month":0,"debited_kopecks_month":0,"direct_debited_kopecks_month":0,
         "relay_debited_kopecks_month":0,"device_name":"PC","device_platform":"windows","device_created_at":""}
        """;

    [Fact]
    public async Task FetchPostsTheTokenAndReadsTheSnapshot()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK, SnapshotJson));
        using var client = new AccountAccessClient(handler);

        var snapshot = await client.FetchAsync(Service + "/", " " + Token + " ");

        var (request, _) = Assert.Single(handler.Seen);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(Service + "/api/v3/tunnel/account", request.RequestUri!.ToString());
        Assert.Equal(Token, request.Headers.GetValues("X-RENDAREN-Token").Single());
        Assert.Equal(50, snapshot.DirectRateLimitMbps);
        Assert.Null(snapshot.Relay.LimitBytes);
        Assert.True(Assert.Single(snapshot.Providers).IsDefault);
    }

    [Fact]
    public async Task FetchRejectsUnsafeInputAndUnusableSnapshots()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK, SnapshotJson.Replace("\"direct_rate_limit_mbps\":50", "\"direct_rate_limit_mbps\":-1")));
        using var client = new AccountAccessClient(handler);

        await Assert.ThrowsAsync<ArgumentException>(() => client.FetchAsync("http://vpn-service.example", Token));
        await Assert.ThrowsAsync<ArgumentException>(() => client.FetchAsync(Service, "short"));
        Assert.Empty(handler.Seen);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.FetchAsync(Service, Token));

        using var failing = new AccountAccessClient(new StubHandler(_ => Json(HttpStatusCode.Forbidden, new string('x', 500))));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => failing.FetchAsync(Service, Token));
        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        Assert.Equal("Account HTTP 403: ".Length + 300, error.Message.Length);
    }

    [Fact]
    public async Task TopUpChecksAmountAndIdempotencyKeyThenSendsThem()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK,
            """{"payment_id":"p1","provider":"card","status":"pending","confirmation_url":"https://pay.example/p1"}"""));
        using var client = new AccountAccessClient(handler);
        var key = "key-0123456789";

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.CreateTopUpAsync(Service, Token, 999, "card", key));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.CreateTopUpAsync(Service, Token, 10_000_001, "card", key));
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreateTopUpAsync(Service, Token, 1_000, "card", "short-key"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreateTopUpAsync(Service, Token, 1_000, "card", new string('k', 81)));
        Assert.Empty(handler.Seen);

        var result = await client.CreateTopUpAsync(Service, Token, 10_000_000, " card ", " " + key + " ");

        Assert.Equal("https://pay.example/p1", result.ConfirmationUrl);
        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal("/api/v3/tunnel/payment", request.RequestUri!.AbsolutePath);
        using var sent = JsonDocument.Parse(body);
        Assert.Equal(10_000_000, sent.RootElement.GetProperty("amount_kopecks").GetInt64());
        Assert.Equal("card", sent.RootElement.GetProperty("provider").GetString());
        Assert.Equal(key, sent.RootElement.GetProperty("idempotency_key").GetString());
    }

    [Fact]
    public async Task RevokeSelfSucceedsOnlyOnNoContent()
    {
        using var revoked = new AccountAccessClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.NoContent)));
        await revoked.RevokeSelfAsync(Service, Token);

        using var ok = new AccountAccessClient(new StubHandler(_ => Json(HttpStatusCode.OK, "{}")));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ok.RevokeSelfAsync(Service, Token));
        Assert.Equal("{}", error.Message);

        using var gone = new AccountAccessClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        error = await Assert.ThrowsAsync<HttpRequestException>(() => gone.RevokeSelfAsync(Service, Token));
        Assert.Equal("Device revoke HTTP 404", error.Message);
    }

    [Fact]
    public async Task DevicesFetchAndActionsUseTheirPathsAndBodies()
    {
        var handler = new StubHandler(request => request.Method == HttpMethod.Get
            ? Json(HttpStatusCode.OK, """{"limit":3,"current_device_id":7,"devices":[{"id":7,"name":"PC","is_current":true,"last_seen_at":null}]}""")
            : new HttpResponseMessage(HttpStatusCode.OK));
        using var client = new AccountDevicesClient(handler);

        var devices = await client.FetchAsync(Service, Token);
        await client.ActionAsync(Service, Token, 8, null, confirmCurrent: true);
        await client.ActionAsync(Service, Token, 7, "Laptop", confirmCurrent: true);

        Assert.Equal(3, devices.Limit);
        var device = Assert.Single(devices.Devices);
        Assert.True(device.IsCurrent);
        Assert.Null(device.LastSeenAt);
        Assert.Equal(0, device.Month.Total);
        Assert.Equal(
            ["/api/v3/account/devices", "/api/v3/account/devices/detach", "/api/v3/account/devices/rename"],
            handler.Seen.Select(seen => seen.Request.RequestUri!.AbsolutePath));
        Assert.Equal("""{"id":8,"confirm_current":true}""", handler.Seen[1].Body);
        Assert.Equal("""{"id":7,"name":"Laptop"}""", handler.Seen[2].Body);

        using var failing = new AccountDevicesClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Conflict)));
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.ActionAsync(Service, Token, 7, null, false));
    }
}
