using System.Net;
using System.Text.Json;
using ObriNix.Windows.Core.Api;
using ObriNix.Windows.Core.Models;
using Xunit;
using static ObriNix.Windows.Tests.TestSupport;

namespace ObriNix.Windows.Tests.Core;

public class PolicyClientsTests
{
    internal static NodePolicyNode Node(string id, string publicIp = "203.0.113.7", bool isRussia = false) =>
        new(id, "Node " + id, "EU", id + ".vpn-service.example", publicIp, "sni.example", "online", 1, 10, 20, true, isRussia);

    internal static string PolicyJson(string mode, string preferred, string assigned, params NodePolicyNode[] nodes) =>
        JsonSerializer.Serialize(new NodePolicy(3, true, false, mode, preferred, assigned, nodes, []));

    [Fact]
    public async Task NodePolicySendsOnlyKnownModesAndRejectsABadNode()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK, PolicyJson("manual", "b", "a", Node("a"), Node("b"))));
        using var client = new NodePolicyClient(handler);

        var policy = await client.FetchAsync(Service, Token, " MANUAL ", " b ");
        await client.FetchAsync(Service, Token, "fastest", " ");

        Assert.Equal("b", policy.AssignedNode()!.Id);
        Assert.Equal("/api/v3/tunnel/node-policy", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("""{"mode":"manual","preferred_node_id":"b"}""", handler.Seen[0].Body);
        Assert.Equal("{}", handler.Seen[1].Body);

        using var bad = new NodePolicyClient(new StubHandler(_ => Json(HttpStatusCode.OK, PolicyJson("automatic", "", "a", Node("a"), Node("b") with { Sni = " " }))));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => bad.FetchAsync(Service, Token));
        Assert.Contains("invalid Hysteria node", error.Message);

        using var empty = new NodePolicyClient(new StubHandler(_ => Json(HttpStatusCode.OK, PolicyJson("automatic", "", "a"))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => empty.FetchAsync(Service, Token));

        using var refused = new NodePolicyClient(new StubHandler(_ => Json(HttpStatusCode.PaymentRequired, " no balance ")));
        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => refused.FetchAsync(Service, Token));
        Assert.Equal("Node policy HTTP 402: no balance", refusal.Message);
    }

    [Theory]
    [InlineData("manual", "b", "a", "b")]
    [InlineData("MANUAL", " ", "a", "a")]
    [InlineData("automatic", "b", "a", "a")]
    [InlineData("automatic", "", "missing", null)]
    [InlineData("automatic", "", "A", null)]
    public void AssignedNodeFollowsTheMode(string mode, string preferred, string assigned, string? expected)
    {
        var policy = new NodePolicy(1, true, false, mode, preferred, assigned, [Node("a"), Node("b")], []);

        Assert.Equal(expected, policy.AssignedNode()?.Id);
    }

    [Fact]
    public async Task ManagedExclusionsTurnMissingListsIntoEmptyOnes()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK,
            """{"schema":1,"managed_exclusions":{"revision":4,"hash":"h","domains":[{"id":1,"domain":"gosuslugi.ru","include_subdomains":true}]}}"""));
        using var client = new ProvisioningPolicyClient(handler);

        var policy = await client.FetchManagedExclusionsAsync(Service);

        Assert.Equal("/.well-known/obrinix.json", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        Assert.False(handler.Seen[0].Request.Headers.Contains("X-RENDAREN-Token"));
        Assert.Equal("gosuslugi.ru", Assert.Single(policy.Domains).Domain);
        Assert.Empty(policy.IPPrefixes);

        using var noSection = new ProvisioningPolicyClient(new StubHandler(_ => Json(HttpStatusCode.OK, """{"schema":1}""")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => noSection.FetchManagedExclusionsAsync(Service));
    }
}
