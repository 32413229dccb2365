/*
 * Device identity, service base URL and the token sent with diagnostic reports.
 */
namespace ObriNix.Windows.Models;

public sealed record StoredDeviceAccess(string DeviceId, string ServiceUrl, string VpnToken);
