/*
 * Data shapes for account, payment and device information, bound to snake_case JSON names through
 * System.Text.Json attributes. The records are immutable and filled by their constructors. The
 * classes have settable properties whose defaults ("" strings, new objects and lists) stay in
 * place when a field is absent from the JSON. AccountDevicesSnapshot holds the device list, and
 * each device carries its own monthly traffic counters.
 */
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Models;

/// <summary>
/// LimitBytes and RemainingBytes are nullable, so a response can leave them without a value. The
/// money fields are whole kopecks held in long integers, with no fractional currency.
/// </summary>
public sealed record AccountCarrierAccess(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("used_bytes")] long UsedBytes,
    [property: JsonPropertyName("limit_bytes")] long? LimitBytes,
    [property: JsonPropertyName("remaining_bytes")] long? RemainingBytes,
    [property: JsonPropertyName("exhausted")] bool Exhausted,
    [property: JsonPropertyName("kopecks_per_gib")] long KopecksPerGiB,
    [property: JsonPropertyName("estimated_cost_kopecks")] long EstimatedCostKopecks,
    [property: JsonPropertyName("rate_limit_mbps")] int RateLimitMbps);

/// <summary>
/// The JSON field "default" maps to IsDefault because default is a C# keyword.
/// </summary>
public sealed record PaymentProviderOption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("default")] bool IsDefault,
    [property: JsonPropertyName("payment_methods")] string[] PaymentMethods,
    [property: JsonPropertyName("saved_methods")] bool SavedMethods);

public sealed record PaymentCreateResult(
    [property: JsonPropertyName("payment_id")] string PaymentId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("confirmation_url")] string ConfirmationUrl);

/// <summary>
/// Devices starts as an empty list, so code can enumerate it when the field is missing.
/// </summary>
public sealed class AccountDevicesSnapshot
{
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("current_device_id")]
    public long CurrentDeviceId { get; set; }

    [JsonPropertyName("devices")]
    public List<AccountDeviceSnapshot> Devices { get; set; } = new();
}

public sealed class AccountDeviceSnapshot
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = "";

    [JsonPropertyName("is_current")]
    public bool IsCurrent { get; set; }

    [JsonPropertyName("online")]
    public bool Online { get; set; }

    /// <summary>
    /// LastSeenAt stays null when no timestamp is present.
    /// </summary>
    [JsonPropertyName("last_seen_at")]
    public DateTimeOffset? LastSeenAt { get; set; }

    [JsonPropertyName("last_transport")]
    public string LastTransport { get; set; } = "";

    [JsonPropertyName("last_node_name")]
    public string LastNodeName { get; set; } = "";

    /// <summary>
    /// Month defaults to a new instance, so its counters read zero rather than null when the field
    /// is absent.
    /// </summary>
    [JsonPropertyName("month")]
    public AccountDeviceMonth Month { get; set; } = new();
}

public sealed class AccountDeviceMonth
{
    [JsonPropertyName("direct_rx")]
    public long DirectRx { get; set; }

    [JsonPropertyName("direct_tx")]
    public long DirectTx { get; set; }

    [JsonPropertyName("relay_rx")]
    public long RelayRx { get; set; }

    [JsonPropertyName("relay_tx")]
    public long RelayTx { get; set; }

    /// <summary>
    /// Total is read from the JSON as its own field and is not computed here from the four counters
    /// above.
    /// </summary>
    [JsonPropertyName("total")]
    public long Total { get; set; }
}
