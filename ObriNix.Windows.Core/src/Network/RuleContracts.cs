/*
 * Two data records: one pairs domain and prefix string lists, the other holds prefix strings in
 * separate IPv4 and IPv6 lists.
 */
namespace ObriNix.Windows.Core.Network;

public sealed record BypassRuleSet(
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Prefixes);

public sealed record ResolvedBypassPrefixes(
    IReadOnlyList<string> IPv4,
    IReadOnlyList<string> IPv6);
