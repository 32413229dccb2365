using System.Security.Principal;
using System.Text;

namespace ObriNix.Windows.Core.Service;

public static class WindowsRuntimeIdentity
{
    private const string ProductDirectoryName = "RENDAREN Tunnel Runtime";

    /// <summary>
    /// Returns the Windows SID for the current process user.
    /// </summary>
    public static string CurrentUserSid
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value
                   ?? throw new InvalidOperationException("Cannot resolve the current Windows user SID.");
        }
    }

    public static string UserKey => UserKeyForSid(CurrentUserSid);
    /// <summary>
    /// Must stay identical to TaskNameForSid, so lookups by SID find the task created for the
    /// current user.
    /// </summary>
    public static string TaskName => "RENDAREN Tunnel Runtime " + UserKey;
    /// <summary>
    /// Must stay identical to PipeNameForSid, or the helper and its clients would use different
    /// pipe names.
    /// </summary>
    public static string PipeName => "ObriNix.Helper.v2." + UserKey;
    public static string RuntimeDirectory => RuntimeDirectoryForSid(CurrentUserSid);
    public static string HelperStartupDiagnosticPath => Path.Combine(RuntimeDirectory, "helper-startup.log");

    /// <summary>
    /// Returns the per-user protected runtime directory for the supplied Windows SID.
    /// </summary>
    public static string RuntimeDirectoryForSid(string sid)
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
            throw new InvalidOperationException("Windows Program Files directory is unavailable.");
        // Gives Program Files, then the product folder, then the user key, one folder per user.
        return Path.Combine(programFiles, ProductDirectoryName, UserKeyForSid(sid));
    }

    /// <summary>
    /// Returns the per-user scheduled task name for the supplied Windows SID.
    /// </summary>
    public static string TaskNameForSid(string sid) => "RENDAREN Tunnel Runtime " + UserKeyForSid(sid);

    /// <summary>
    /// Returns the per-user helper named-pipe name for the supplied Windows SID.
    /// </summary>
    public static string PipeNameForSid(string sid) => "ObriNix.Helper.v2." + UserKeyForSid(sid);

    private static string UserKeyForSid(string sid)
    {
        // Trims first so that a SID with surrounding whitespace maps to the same key, and a null
        // or blank SID is rejected.
        string normalized = (sid ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            throw new ArgumentException("Windows user SID is missing", nameof(sid));

        byte[] bytes = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(normalized));
        // Takes the first 6 bytes of the SHA-256 digest, giving 12 uppercase hex characters, so
        // task, pipe and folder names stay short yet still differ per SID.
        return BitConverter.ToString(bytes, 0, 6).Replace("-", "");
    }
}
