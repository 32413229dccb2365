using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Service;

/// <summary>What the app asks the helper to connect to: the node, the token and the bypass rules.</summary>
public sealed record TunnelConnectRequest(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("node_name")] string NodeName,
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("public_ip")] string PublicIp,
    [property: JsonPropertyName("sni")] string Sni,
    [property: JsonPropertyName("vpn_token")] string VpnToken,
    [property: JsonPropertyName("rate_limit_mbps")] int RateLimitMbps,
    [property: JsonPropertyName("bypass_ipv4")] string[]? BypassIpv4 = null,
    [property: JsonPropertyName("bypass_ipv6")] string[]? BypassIpv6 = null,
    [property: JsonPropertyName("bypass_domains")] BypassDomainRule[]? BypassDomains = null);

/// <summary>The helper's reply: the tunnel state, the node and the traffic counters.</summary>
public sealed record TunnelServiceReply(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("node_id")] string NodeId = "",
    [property: JsonPropertyName("node_name")] string NodeName = "",
    [property: JsonPropertyName("message")] string Message = "",
    [property: JsonPropertyName("stage")] string Stage = "",
    [property: JsonPropertyName("diagnostic")] string Diagnostic = "",
    [property: JsonPropertyName("rx_bytes")] long RxBytes = 0,
    [property: JsonPropertyName("tx_bytes")] long TxBytes = 0);
