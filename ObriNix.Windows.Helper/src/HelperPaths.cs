/*
 * Holds the helper's runtime directory and core executable paths, both under the application's
 * base directory.
 */
namespace ObriNix.Windows.Helper;
internal static class HelperPaths
{
    public static readonly string RuntimeDirectory = Path.Combine(AppContext.BaseDirectory,"run");
    public static readonly string SingBoxExecutable = Path.Combine(AppContext.BaseDirectory,"sing-box.exe");
}
