/*
 * Describes client updates: release metadata read from snake_case JSON, download progress and a
 * verified installer record. It also keeps a small local update state as JSON under the user's
 * local application data folder. Load never throws and falls back to defaults, Save writes through
 * a temporary file, and ClearPending resets the pending fields and then saves.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriNix.Windows.Updates;

public sealed record ClientUpdateRelease(
    [property: JsonPropertyName("release_id")] long ReleaseId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version_code")] long VersionCode,
    [property: JsonPropertyName("version_name")] string VersionName,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("download_urls")] IReadOnlyList<string>? DownloadUrls = null);

public sealed record ClientUpdateProgress(
    ClientUpdateStage Stage,
    long DownloadedBytes = 0,
    long TotalBytes = 0)
{
    /// <summary>
    /// The downloaded count is clamped to the range 0 to TotalBytes before scaling, so 512 of 2048
    /// gives 25 and an overshoot reports 100; an unknown total of 0 gives 0.
    /// </summary>
    public int Percent => TotalBytes > 0
        ? (int)(Math.Clamp(DownloadedBytes, 0, TotalBytes) * 100 / TotalBytes)
        : 0;
}

public sealed record VerifiedClientInstaller(
    string Path,
    long ReleaseId,
    long VersionCode,
    string Sha256);

public static class ClientUpdateRecoveryPolicy
{
    public static bool CanAutomaticallyRecover(bool updateInstalling, bool installerLaunching)
    {
        // Returns false only when an install is underway and its installer is also launching.
        return !updateInstalling || !installerLaunching;
    }
}

public sealed class ClientUpdateStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private static string StateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENDAREN Tunnel",
        "client-updates");

    private static string StatePath => Path.Combine(StateDirectory, "state-v1.json");

    public ClientUpdateLocalState Load()
    {
        try
        {
            // A missing file, a JSON null, or any exception (bad JSON, I/O error) all give a
            // default state.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<ClientUpdateLocalState>(File.ReadAllText(StatePath), Json) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save(ClientUpdateLocalState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(StateDirectory);
        // The real state file is replaced only after the whole JSON has been written to this
        // temporary file.
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, StatePath, true);
    }

    public void ClearPending(ClientUpdateLocalState state)
    {
        // This changes the caller's object as well as the saved file.
        state.PendingReleaseId = 0;
        state.PendingVersionCode = 0;
        Save(state);
    }
}

public sealed class ClientUpdateLocalState
{
    /// <summary>
    /// MinValue means "never", so it sorts before any real time.
    /// </summary>
    public DateTimeOffset LastCheckUtc { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset SnoozeUntilUtc { get; set; } = DateTimeOffset.MinValue;
    public long PendingReleaseId { get; set; }
    public long PendingVersionCode { get; set; }
}
