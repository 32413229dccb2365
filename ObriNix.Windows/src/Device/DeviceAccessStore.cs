using System.Text.Json;
using ObriNix.Windows.Models;

namespace ObriNix.Windows.Device;

/// <summary>
/// Keeps this PC's access after pairing, as JSON in the user's local application data.
/// </summary>
public sealed class DeviceAccessStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENDAREN Tunnel",
        "device-access-v1.json");

    /// <summary>
    /// Null when the PC is not paired, or the file is unreadable or incomplete.
    /// </summary>
    public StoredDeviceAccess? Load()
    {
        try
        {
            var stored = File.Exists(StatePath)
                ? JsonSerializer.Deserialize<DevicePairingResult>(File.ReadAllText(StatePath), Json)
                : null;
            return stored is null || string.IsNullOrWhiteSpace(stored.ServiceUrl) || string.IsNullOrWhiteSpace(stored.VpnToken)
                ? null
                : new StoredDeviceAccess(stored.DeviceId ?? string.Empty, stored.ServiceUrl, stored.VpnToken);
        }
        catch
        {
            return null;
        }
    }

    public void Save(DevicePairingResult access)
    {
        ArgumentNullException.ThrowIfNull(access);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(access, Json));
        File.Move(temp, StatePath, true);
    }

    /// <summary>Unlinking this PC forgets its access.</summary>
    public void Clear()
    {
        File.Delete(StatePath);
    }
}
