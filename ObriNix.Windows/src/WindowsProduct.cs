/*
 * Re-exports the update version name as the version the client displays.
 */
using ObriNix.Windows.Updates;

namespace ObriNix.Windows;

public static class WindowsProduct
{
    public const string DisplayVersion = AppInfo.VersionName;
}
