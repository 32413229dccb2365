using System.Text.Json;
using ObriNix.Windows.Core.Service;
using ObriNix.Windows.Helper;
using Xunit;

namespace ObriNix.Windows.Tests.Helper;

/// <summary>Runs the stand-in core from stubs/sing-box, placed where HelperPaths looks.</summary>
public class SingBoxProcessManagerTests
{
    private static TunnelConnectRequest Request(string token = "token-0123456789abcdef") => new(
        "node-1", "Frankfurt", "fra.vpn-service.example:8443", "203.0.113.7", "sni.vpn-service.example", token, 40,
        ["10.0.0.0/8"], ["2001:db8::/32"],
        [new BypassDomainRule("bank.example", false), new BypassDomainRule("gosuslugi.ru", true)]);

    [Fact]
    public async Task ConnectStatusStopRunTheCoreWithTheRequestedConfig()
    {
        var manager = new SingBoxProcessManager();

        var connected = await manager.ConnectAsync(Request(), CancellationToken.None);
        var status = manager.GetStatus();
        var stopped = await manager.StopAsync(CancellationToken.None);

        Assert.True(connected.Ok, connected.Message + connected.Diagnostic);
        Assert.Equal(("connected", "node-1", "Frankfurt"), (connected.State, connected.NodeId, connected.NodeName));
        Assert.Equal(("connected", "node-1"), (status.State, status.NodeId));
        Assert.Equal(0, status.RxBytes);
        Assert.Equal(("disconnected", "node-1"), (stopped.State, stopped.NodeId));
        Assert.Equal("disconnected", manager.GetStatus().State);

        // The config file is read after StopAsync, so it must still be on disk once the core has
        // stopped.
        using var config = JsonDocument.Parse(File.ReadAllText(SingBoxProcessManager.ConfigPath));
        var root = config.RootElement;
        var tun = root.GetProperty("inbounds")[0];
        Assert.Equal("tun", tun.GetProperty("type").GetString());
        Assert.True(tun.GetProperty("auto_route").GetBoolean());
        var proxy = root.GetProperty("outbounds")[0];
        Assert.Equal("hysteria2", proxy.GetProperty("type").GetString());
        Assert.Equal("fra.vpn-service.example", proxy.GetProperty("server").GetString());
        Assert.Equal(8443, proxy.GetProperty("server_port").GetInt32());
        Assert.Equal("token-0123456789abcdef", proxy.GetProperty("password").GetString());
        Assert.Equal("sni.vpn-service.example", proxy.GetProperty("tls").GetProperty("server_name").GetString());
        Assert.Equal(40, proxy.GetProperty("up_mbps").GetInt32());
        Assert.Equal(40, proxy.GetProperty("down_mbps").GetInt32());
        Assert.Equal("direct", root.GetProperty("outbounds")[1].GetProperty("type").GetString());
        // Each direct rule is keyed by its first property, taken as the matcher kind. ToDictionary
        // throws if two direct rules share a kind, so each kind must appear in only one rule.
        var rules = root.GetProperty("route").GetProperty("rules").EnumerateArray()
            .Where(rule => rule.TryGetProperty("outbound", out var outbound) && outbound.GetString() == "direct")
            .ToDictionary(
                rule => rule.EnumerateObject().First().Name,
                rule => rule.EnumerateObject().First().Value.EnumerateArray().Select(item => item.GetString()).ToArray());
        // The server's public IP comes after the requested CIDRs, in the form "/32".
        Assert.Equal(["10.0.0.0/8", "2001:db8::/32", "203.0.113.7/32"], rules["ip_cidr"]);
        Assert.Equal(["bank.example"], rules["domain"]);
        // A bypass rule flagged true becomes a domain_suffix match. One flagged false becomes an
        // exact domain match.
        Assert.Equal(["gosuslugi.ru"], rules["domain_suffix"]);
        Assert.Equal("proxy", root.GetProperty("route").GetProperty("final").GetString());
    }

    [Fact]
    public async Task ACoreThatExitsAtOnceFailsTheConnectAndTheStatus()
    {
        var manager = new SingBoxProcessManager();

        // The stand-in refuses a Hysteria 2 outbound without a password and exits 1.
        var reply = await manager.ConnectAsync(Request(token: ""), CancellationToken.None);
        var status = manager.GetStatus();

        Assert.False(reply.Ok);
        Assert.Equal(("failed", "core_exited"), (reply.State, reply.Stage));
        // The message text is shown to the user in Russian. It carries the core's exit code.
        Assert.Contains("(код 1)", reply.Message);
        Assert.Contains("hysteria2 outbound has no password", reply.Diagnostic);
        Assert.Equal(("failed", "node-1"), (status.State, status.NodeId));
        Assert.Contains("no password", status.Diagnostic);
        Assert.Equal("disconnected", (await manager.StopAsync(CancellationToken.None)).State);
    }

    [Fact]
    public void ConfigLeavesTheRateOpenAndDefaultsThePort()
    {
        // A rate of 0 leaves the rate fields out. An empty public IP adds no /32 rule. A bracketed
        // IPv6 host with no port gets 443.
        var config = SingBoxProcessManager.BuildConfig(Request() with { Server = "[2001:db8::5]", RateLimitMbps = 0, PublicIp = "" });

        var proxy = config["outbounds"]![0]!;
        Assert.Equal("2001:db8::5", proxy["server"]!.GetValue<string>());
        Assert.Equal(443, proxy["server_port"]!.GetValue<int>());
        Assert.Null(proxy["up_mbps"]);
        Assert.DoesNotContain("203.0.113.7", config.ToJsonString());

        var withPort = SingBoxProcessManager.BuildConfig(Request() with { Server = "[2001:db8::5]:8443" })["outbounds"]![0]!;
        Assert.Equal("2001:db8::5", withPort["server"]!.GetValue<string>());
        Assert.Equal(8443, withPort["server_port"]!.GetValue<int>());
    }
}
