using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Service;

/// <summary>One line from the app to the helper: connect, disconnect, status or shutdown.</summary>
public sealed record TunnelServiceRequest(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("connect")] TunnelConnectRequest? Connect = null);

public static class TunnelServiceProtocol
{
    /// <summary>
    /// Shared by both ends of the pipe. Not indented, so every request and reply stays on one line.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false,
    };
}
