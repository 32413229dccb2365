/*
 * Node policy as received in JSON, with a lookup that resolves which listed node applies under the
 * current mode.
 */
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Models;

public sealed record NodePolicy(
    [property: JsonPropertyName("revision")]
    long Revision,
    [property: JsonPropertyName("can_select_node")]
    bool CanSelectNode,
    [property: JsonPropertyName("yandex_fallback_allowed")]
    bool YandexFallbackAllowed,
    [property: JsonPropertyName("mode")]
    string Mode,
    [property: JsonPropertyName("preferred_node_id")]
    string PreferredNodeId,
    [property: JsonPropertyName("assigned_node_id")]
    string AssignedNodeId,
    [property: JsonPropertyName("nodes")]
    IReadOnlyList<NodePolicyNode> Nodes,
    [property: JsonPropertyName("fallback")]
    IReadOnlyList<string> Fallback)
{
    public NodePolicyNode? AssignedNode()
    {
        // The preferred node wins only in "manual" mode (any letter case) and only when it is
        // non-blank. For example, Mode "Manual", PreferredNodeId "a" and AssignedNodeId "b" gives
        // "a", while Mode "auto" gives "b".
        var id = string.Equals(Mode, "manual", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(PreferredNodeId)
            ? PreferredNodeId
            : AssignedNodeId;
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Ids match exactly and case-sensitively, and the first match wins. The result is null
        // when no node carries the id.
        return Nodes.FirstOrDefault(node => string.Equals(node.Id, id, StringComparison.Ordinal));
    }
}
