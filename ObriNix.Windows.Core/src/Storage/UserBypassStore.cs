using System.Text.Json;
using System.Text.Json.Serialization;
using ObriNix.Windows.Core.Service;

namespace ObriNix.Windows.Core.Storage;

/// <summary>The user's own exclusions: sites and explicit IP/CIDR prefixes.</summary>
public sealed record UserBypassSettings(
    [property: JsonPropertyName("domains")] IReadOnlyList<BypassDomainRule> Domains,
    [property: JsonPropertyName("prefixes")] IReadOnlyList<string> Prefixes);

public sealed class UserBypassStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENDAREN Tunnel",
        "user-bypass-v1.json");

    /// <summary>
    /// A missing or unreadable file, or a missing list, reads as empty.
    /// </summary>
    public UserBypassSettings LoadSettings()
    {
        try
        {
            var settings = File.Exists(StatePath)
                ? JsonSerializer.Deserialize<UserBypassSettings>(File.ReadAllText(StatePath), Json)
                : null;
            return new UserBypassSettings(settings?.Domains ?? [], settings?.Prefixes ?? []);
        }
        catch
        {
            return new UserBypassSettings([], []);
        }
    }

    public void SaveSettings(UserBypassSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, StatePath, true);
    }
}
