using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Models;

/// <summary>
/// Account- and device-aware access contract used by the desktop client.
/// </summary>
public sealed record AccountAccessSnapshot(
    [property: JsonPropertyName("schema")]
    int Schema,

    [property: JsonPropertyName("plan")]
    string Plan,

    [property: JsonPropertyName("account_email")]
    string AccountEmail,

    [property: JsonPropertyName("billing_plan_code")]
    string BillingPlanCode,

    [property: JsonPropertyName("billing_plan_name")]
    string BillingPlanName,

    [property: JsonPropertyName("billing_plan_expires_at")]
    string BillingPlanExpiresAt,

    [property: JsonPropertyName("direct_carryover_remaining_bytes")]
    long DirectCarryoverRemainingBytes,

    [property: JsonPropertyName("direct_carryover_expires_at")]
    string DirectCarryoverExpiresAt,

    [property: JsonPropertyName("access_scope")]
    string AccessScope,

    [property: JsonPropertyName("registration_required_for_full_free")]
    bool RegistrationRequiredForFullFree,

    [property: JsonPropertyName("device_id")]
    string DeviceId,

    [property: JsonPropertyName("direct_rate_limit_mbps")]
    int DirectRateLimitMbps,

    [property: JsonPropertyName("direct")]
    AccountCarrierAccess Direct,

    [property: JsonPropertyName("relay")]
    AccountCarrierAccess Relay,

    [property: JsonPropertyName("balance_kopecks")]
    long BalanceKopecks,

    [property: JsonPropertyName("direct_kopecks_per_gib")]
    long DirectKopecksPerGiB,

    [property: JsonPropertyName("relay_kopecks_per_gib")]
    long RelayKopecksPerGiB,

    [property: JsonPropertyName("low_balance_kopecks")]
    long LowBalanceKopecks,

    [property: JsonPropertyName("billing_enforced")]
    bool BillingEnforced,

    [property: JsonPropertyName("updated_at")]
    string UpdatedAt,

    [property: JsonPropertyName("cabinet_url")]
    string CabinetUrl,

    [property: JsonPropertyName("top_up_url")]
    string TopUpUrl,

    [property: JsonPropertyName("providers")]
    PaymentProviderOption[] Providers,

    [property: JsonPropertyName("direct_bytes_month")]
    long DirectBytesMonth,

    [property: JsonPropertyName("relay_bytes_month")]
    long RelayBytesMonth,

    [property: JsonPropertyName("debited_kopecks_month")]
    long DebitedKopecksMonth,

    [property: JsonPropertyName("direct_debited_kopecks_month")]
    long DirectDebitedKopecksMonth,

    [property: JsonPropertyName("relay_debited_kopecks_month")]
    long RelayDebitedKopecksMonth,

    [property: JsonPropertyName("device_name")]
    string DeviceName,

    [property: JsonPropertyName("device_platform")]
    string DevicePlatform,

    [property: JsonPropertyName("device_created_at")]
    string DeviceCreatedAt,

    [property: JsonPropertyName("admin_device")]
    bool AdminDevice = false);
