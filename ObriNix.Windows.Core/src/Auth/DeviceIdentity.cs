using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Core.Auth;

/// <summary>
/// What the device sends when it is paired: its public key (SubjectPublicKeyInfo, base64), the
/// platform, the device name and a Unix timestamp, signed with the device's private key.
/// </summary>
public sealed record DeviceRegistration(
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("timestamp")] long Timestamp,
    [property: JsonPropertyName("signature")] string Signature)
{
    /// <summary>
    /// The signed bytes: the four fields joined by newlines, UTF-8. The signature is ECDSA P-256
    /// with SHA-256 in IEEE P1363 form, base64.
    /// </summary>
    public byte[] SignedData() =>
        Encoding.UTF8.GetBytes(string.Join("\n", PublicKey, Platform, DeviceName, Timestamp));
}

/// <summary>
/// This device's own key pair, made once and kept in the user's local application data.
/// </summary>
public sealed class DeviceIdentity
{
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENDAREN Tunnel",
        "device-key.p8");

    public DeviceRegistration CreateSignedRegistration()
    {
        using var key = LoadOrCreateKey();
        var unsigned = new DeviceRegistration(
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            "windows",
            Environment.MachineName,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            string.Empty);
        var signature = key.SignData(unsigned.SignedData(), HashAlgorithmName.SHA256);
        return unsigned with { Signature = Convert.ToBase64String(signature) };
    }

    private static ECDsa LoadOrCreateKey()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(KeyPath))
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(KeyPath)), out _);
            return key;
        }

        // Written to a temporary file first, so a failed write never leaves half a key behind.
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var temp = KeyPath + ".tmp";
        File.WriteAllText(temp, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        File.Move(temp, KeyPath, true);
        return key;
    }
}
