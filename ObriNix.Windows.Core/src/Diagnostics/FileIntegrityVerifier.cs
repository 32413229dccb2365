using System.Security.Cryptography;
using System.Text.Json;

namespace ObriNix.Windows.Core.Diagnostics;

/// <summary>
/// Status is ok, mismatch, pri_missing, manifest_missing or manifest_invalid. FailedFiles is
/// filled only for a detailed check.
/// </summary>
public sealed record FileIntegrityResult(
    string Status,
    int CheckedFiles,
    int FailedFileCount,
    bool PriPresent,
    IReadOnlyList<string> FailedFiles)
{
    public string ToDiagnosticString()
    {
        var text = $"status={Status};checked={CheckedFiles};failed={FailedFileCount};pri={(PriPresent ? "present" : "missing")}";
        return FailedFiles.Count == 0 ? text : text + ";failed_files=" + string.Join(",", FailedFiles);
    }
}

/// <summary>
/// Checks the app's files against the manifest that the publish step writes: a JSON object of
/// relative path to SHA-256 hex. It never throws for a missing or bad manifest.
/// </summary>
public static class FileIntegrityVerifier
{
    private const int MaxListedFiles = 20;
    private static readonly JsonSerializerOptions Json = new() { AllowTrailingCommas = true };

    public static FileIntegrityResult Verify(string baseDirectory, bool detailed)
    {
        var priPresent = File.Exists(Path.Combine(baseDirectory, WindowsDiagnosticsConfig.RequiredProjectPriFileName));
        var manifestPath = Path.Combine(baseDirectory, WindowsDiagnosticsConfig.IntegrityManifestFileName);
        if (!File.Exists(manifestPath))
        {
            return new FileIntegrityResult("manifest_missing", 0, 0, priPresent, []);
        }

        Dictionary<string, string>? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath), Json);
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            manifest = null;
        }

        if (manifest is null || manifest.Count == 0)
        {
            return new FileIntegrityResult("manifest_invalid", 0, 0, priPresent, []);
        }

        var failed = new List<string>();
        foreach (var (relativePath, expected) in manifest)
        {
            if (!string.Equals(HashOrNull(Path.Combine(baseDirectory, relativePath)), expected?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                failed.Add(relativePath);
            }
        }

        var status = failed.Count > 0 ? "mismatch" : priPresent ? "ok" : "pri_missing";
        var listed = detailed ? failed.Take(MaxListedFiles).ToArray() : [];
        return new FileIntegrityResult(status, manifest.Count, failed.Count, priPresent, listed);
    }

    /// <summary>A missing or unreadable file gives null, which matches no hash.</summary>
    private static string? HashOrNull(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
