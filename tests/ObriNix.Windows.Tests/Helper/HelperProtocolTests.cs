using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ObriNix.Windows.Core.Service;
using Xunit;

namespace ObriNix.Windows.Tests.Helper;

public class HelperProtocolTests
{
    [Fact]
    public void RequestAndReplyLinesRoundTripWithSnakeCaseNames()
    {
        var request = new TunnelServiceRequest("connect", new TunnelConnectRequest(
            "n1", "Node", "host", "203.0.113.7", "sni", "token", 10, ["10.0.0.0/8"], null, [new BypassDomainRule("a.example", true)]));
        var reply = new TunnelServiceReply(false, "failed", "n1", "Node", "msg", "core_exited", "tail", 12, 34);

        var requestLine = JsonSerializer.Serialize(request, TunnelServiceProtocol.Json);
        var replyLine = JsonSerializer.Serialize(reply, TunnelServiceProtocol.Json);

        Assert.DoesNotContain('\n', requestLine);
        Assert.Contains("\"operation\":\"connect\"", requestLine);
        Assert.Contains("\"rate_limit_mbps\":10", requestLine);
        Assert.Contains("\"bypass_domains\":[{\"domain\":\"a.example\",\"include_subdomains\":true}]", requestLine);
        Assert.Contains("\"rx_bytes\":12", replyLine);
        Assert.Contains("\"diagnostic\":\"tail\"", replyLine);
        var back = JsonSerializer.Deserialize<TunnelServiceRequest>(requestLine, TunnelServiceProtocol.Json)!;
        Assert.Equal("a.example", back.Connect!.BypassDomains![0].Domain);
        Assert.Equal(["10.0.0.0/8"], back.Connect.BypassIpv4!);
        Assert.Equal(reply, JsonSerializer.Deserialize<TunnelServiceReply>(replyLine, TunnelServiceProtocol.Json));
    }

    [Fact]
    public async Task ClientStartsTheRuntimeOnceThenSendsOneLinePerRequest()
    {
        var pipeName = "obrinix-test-" + Guid.NewGuid().ToString("N");
        var starts = 0;
        var operations = new List<string>();
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server, new UTF8Encoding(false), false, 4096, true);
            using var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JsonSerializer.Deserialize<TunnelServiceRequest>(line, TunnelServiceProtocol.Json)!;
                operations.Add(request.Operation);
                var reply = request.Operation == "connect"
                    ? new TunnelServiceReply(true, "connected", request.Connect!.NodeId, request.Connect.NodeName)
                    : new TunnelServiceReply(true, "disconnected", RxBytes: 5);
                await writer.WriteLineAsync(JsonSerializer.Serialize(reply, TunnelServiceProtocol.Json));
            }
        });
        using var client = new TunnelHelperClient(pipeName, () => starts++);

        Assert.False(client.IsReady);
        var status = await client.StatusAsync();
        var connected = await client.ConnectAsync(new TunnelConnectRequest("n1", "Node", "h", "", "s", "t", 0));

        Assert.True(client.IsReady);
        Assert.Equal(1, starts);
        Assert.Equal(("disconnected", 5L), (status.State, status.RxBytes));
        Assert.Equal(("connected", "n1"), (connected.State, connected.NodeId));
        client.Dispose();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["status", "connect"], operations);
    }
}
