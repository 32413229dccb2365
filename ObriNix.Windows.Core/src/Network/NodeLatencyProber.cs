using System.Net;
using System.Net.NetworkInformation;
using ObriNix.Windows.Core.Models;

namespace ObriNix.Windows.Core.Network;

/// <summary>
/// Measures the round trip to a node's public IP with one ICMP echo.
/// </summary>
public sealed class NodeLatencyProber
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns null when the node has no usable IP or does not answer in time; cancellation throws.
    /// </summary>
    public async Task<long?> ProbeAsync(NodePolicyNode node, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(node.PublicIp?.Trim(), out var address))
        {
            return null;
        }

        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(address, Timeout, null, null, cancellationToken);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException)
        {
            return null;
        }
    }
}
