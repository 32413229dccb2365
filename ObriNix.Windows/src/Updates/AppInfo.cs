namespace ObriNix.Windows.Updates;

/// <summary>This client's version, as the update service and diagnostics know it.</summary>
public static class AppInfo
{
    public const long VersionCode = 80092L;
    public const string VersionName = "0.8.92-wip";
}
