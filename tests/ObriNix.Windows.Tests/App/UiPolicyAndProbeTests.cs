/*
 * Checks the server mode labels that the window maps back to modes, the rule for queueing a
 * connect while the tunnel is toggling, and latency probing of nodes.
 */
using ObriNix.Windows.Core.Network;
using ObriNix.Windows.Core.Ui;
using ObriNix.Windows.Tests.Core;
using Xunit;

namespace ObriNix.Windows.Tests.App;

public class UiPolicyAndProbeTests
{
    [Theory]
    [InlineData("automatic", "AUTO")]
    [InlineData(" Automatic_RU ", "AUTO РФ")]
    [InlineData("manual", "ВРУЧНУЮ")]
    [InlineData(null, "AUTO")]
    public void ModeLabelsAreTheOnesTheWindowMapsBack(string? mode, string label)
    {
        // Input is trimmed and matched without regard to case, and a null mode falls back to the
        // automatic label; the orb label ends with that label and changes once connected.
        Assert.Equal(label, ServerModePresentation.Label(mode));
        Assert.EndsWith(label, ServerModePresentation.OrbLabel(mode));
        Assert.NotEqual(ServerModePresentation.OrbLabel(mode), ServerModePresentation.OrbLabel(mode, connected: true));
    }

    [Theory]
    [InlineData("disconnecting", true)]
    [InlineData(" Disconnecting ", true)]
    [InlineData("connecting", false)]
    [InlineData("cancelling", false)]
    [InlineData(null, false)]
    public void OnlyARunningDisconnectQueuesAConnect(string? state, bool queues)
    {
        // Only the disconnecting state, after trimming and ignoring case, queues a connect.
        Assert.Equal(queues, TunnelTogglePolicy.ShouldQueueConnect(state));
    }

    [Fact]
    public async Task ProbeMeasuresLoopbackAndSkipsANodeWithoutAddress()
    {
        var prober = new NodeLatencyProber();

        var loopback = await prober.ProbeAsync(PolicyClientsTests.Node("a", "127.0.0.1"), CancellationToken.None);
        // A node whose address is not an IP gets null instead of a measurement, while loopback
        // must answer within the range 0 to 2000.
        var none = await prober.ProbeAsync(PolicyClientsTests.Node("b", "not-an-ip"), CancellationToken.None);

        Assert.NotNull(loopback);
        Assert.InRange(loopback!.Value, 0, 2000);
        Assert.Null(none);
    }
}
