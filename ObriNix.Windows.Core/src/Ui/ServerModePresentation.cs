namespace ObriNix.Windows.Core.Ui;

/// <summary>
/// Texts for the server modes the node policy knows: automatic, automatic_ru and manual.
/// </summary>
public static class ServerModePresentation
{
    /// <summary>
    /// Anything other than automatic_ru or manual reads as AUTO, the service's default mode.
    /// </summary>
    public static string Label(string? mode) =>
        (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "automatic_ru" => "AUTO РФ",
            "manual" => "ВРУЧНУЮ",
            _ => "AUTO",
        };

    /// <summary>The short mode line under the connect orb.</summary>
    public static string OrbLabel(string? mode, bool connected = false) =>
        (connected ? "ЗАЩИЩЕНО · " : "РЕЖИМ · ") + Label(mode);
}

public static class TunnelTogglePolicy
{
    /// <summary>
    /// A connect asked for during a running disconnect waits for it to end; any other busy
    /// operation takes the click itself (a connect is cancelled, for example).
    /// </summary>
    public static bool ShouldQueueConnect(string? state) =>
        string.Equals(state?.Trim(), "disconnecting", StringComparison.OrdinalIgnoreCase);
}
