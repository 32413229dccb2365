/*
 * Appends sanitized one-line diagnostic records to a rotating log under the user's local
 * application data folder, or the temp folder if that is unavailable, and keeps a separate
 * single-record crash file. Caller text and the exception message and stack pass through Safe
 * before a line is built. Safe flattens line breaks, redacts bearer tokens and key=value secrets,
 * collapses spaces and clips each field to its limit. Writes from threads in one process are
 * serialized by a shared lock, and the file is opened with read, write and delete sharing. File
 * errors are swallowed and reads return short status strings, so logging does not throw to its
 * caller.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ObriNix.Windows.Core.Diagnostics;

public static class WindowsDiagnosticLog
{
    /// <summary>
    /// Serializes rotation and appends within this process only; it does not coordinate with other
    /// processes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Keeps the key name and replaces only the value, so "password: hunter" becomes
    /// "password=&lt;redacted&gt;"; the value ends at whitespace, ';', ',' or '&amp;', and a leading
    /// Bearer or Basic scheme word goes with it.
    /// </summary>
    private static readonly Regex SecretAssignment = new(
        @"(?i)(vpn[_-]?token|access[_-]?token|authorization|password|api[_-]?key)\s*[:=]\s*((?:(?:Bearer|Basic)\s+)?[^\s;,&]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaces the word Bearer and the token after it, up to whitespace, ',' or ';', so "Bearer
    /// abc.def" becomes "Bearer &lt;redacted&gt;".
    /// </summary>
    private static readonly Regex BearerToken = new(
        @"(?i)\bBearer\s+[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The path is computed on each access, so every path property reads the special folder again.
    /// </summary>
    public static string LogDirectory
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local))
            {
                local = Path.GetTempPath();
            }

            return Path.Combine(local, "RENDAREN Tunnel", "logs");
        }
    }

    public static string CurrentLogPath => Path.Combine(LogDirectory, "windows-client.log");

    public static string LastCrashPath => Path.Combine(LogDirectory, "last-crash.log");

    public static void WriteCrash(
        string component,
        string stage,
        Exception exception,
        string? detail = null)
    {
        // The crash goes to the main rotating log first; the crash file below is still written if
        // that write fails.
        WriteAlways(component, stage, detail, exception);

        // Keep a separate last-crash breadcrumb even though ordinary diagnostics
        // rotate after 2 MB, so a boot-loop victim can collect one compact stack.
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var line = $"{DateTimeOffset.UtcNow:O} component={Safe(component, 48)} stage={Safe(stage, 96)} detail={Safe(detail, 1600)}";
            if (exception != null)
            {
                line += $" error_type={exception.GetType().FullName} hresult=0x{exception.HResult:X8} message={Safe(exception.Message, 1800)} stack={Safe(exception.StackTrace, 6000)}";
            }

            // WriteAllText overwrites the file, so it holds only the latest crash record, written
            // as UTF-8 without a byte order mark and without the pid and thread fields.
            File.WriteAllText(LastCrashPath, line, new UTF8Encoding(false));
        }
        catch
        {
            // The primary diagnostics write above is deliberately independent.
        }
    }

    public static string ReadLastCrash(int maxChars = 12000)
    {
        try
        {
            if (!File.Exists(LastCrashPath))
            {
                return "none";
            }

            var text = File.ReadAllText(LastCrashPath);
            // Keeps the last maxChars characters, so the end of a long stack trace survives.
            if (text.Length > maxChars)
            {
                text = text[^maxChars..];
            }

            var writtenAt = File.GetLastWriteTimeUtc(LastCrashPath);
            var ageSeconds = Math.Max(
                0L,
                (long)(DateTime.UtcNow - writtenAt).TotalSeconds);
            // A file last written an hour or more ago is flagged as historical; an age of 5400
            // seconds gives "historical=true;age_seconds=5400;" before the record text, and a
            // future timestamp is clamped to age 0.
            var historical = ageSeconds >= 60L * 60L;
            return $"historical={historical.ToString().ToLowerInvariant()};age_seconds={ageSeconds};{text}";
        }
        catch (Exception error)
        {
            return "last_crash_read_failed:" + error.GetType().Name;
        }
    }

    public static void WriteAlways(
        string component,
        string stage,
        string? detail = null,
        Exception? exception = null)
    {
        WriteCore(component, stage, detail, exception);
    }

    /// <summary>
    /// Works like WriteAlways but is skipped when detailed diagnostics are off; with the flag as
    /// defined it is true, so both methods write.
    /// </summary>
    public static void WriteDetailed(
        string component,
        string stage,
        string? detail = null,
        Exception? exception = null)
    {
        if (!WindowsDiagnosticsConfig.DetailedDiagnosticsEnabled)
        {
            return;
        }

        WriteCore(component, stage, detail, exception);
    }

    public static string ReadTail(int maxLines = 80, int maxChars = 24000)
    {
        try
        {
            var path = CurrentLogPath;
            if (!File.Exists(path))
            {
                return "log_missing";
            }

            // maxLines is clamped to 1..400; the file is read line by line to reach the tail, and
            // the joined text is then cut to its last maxChars characters.
            var lines = File.ReadLines(path)
                .TakeLast(Math.Clamp(maxLines, 1, 400))
                .ToArray();
            var text = string.Join(Environment.NewLine, lines);
            if (text.Length > maxChars)
            {
                text = text[^maxChars..];
            }

            return text;
        }
        catch (Exception error)
        {
            return "log_read_failed:" + error.GetType().Name;
        }
    }

    private static void WriteCore(
        string component,
        string stage,
        string? detail,
        Exception? exception)
    {
        try
        {
            var safeComponent = Safe(component, 48);
            var safeStage = Safe(stage, 96);
            var safeDetail = Safe(detail, 1600);
            var error = exception == null
                ? string.Empty
                : $" error_type={exception.GetType().FullName} hresult=0x{exception.HResult:X8} message={Safe(exception.Message, 1800)} stack={Safe(exception.StackTrace, 6000)}";
            // Record layout: ISO 8601 UTC timestamp, pid, thread id, component and stage, then the
            // detail only when it is non-blank, then the error fields.
            var line = $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} component={safeComponent} stage={safeStage}";
            if (!string.IsNullOrWhiteSpace(safeDetail))
            {
                line += " detail=" + safeDetail;
            }

            line += error;
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                // Rotation runs under the lock before the file is opened, so once the current log
                // has reached the size limit, the append below goes to a fresh file.
                RotateIfNeeded();
                using var stream = new FileStream(
                    CurrentLogPath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(line);
            }
        }
        catch
        {
            // Diagnostics must never alter tunnel behaviour.
        }
    }

    private static void RotateIfNeeded()
    {
        var path = CurrentLogPath;
        // Rotation happens only when the current log has reached MaxLogBytes; a missing file means
        // there is nothing to rotate.
        if (!File.Exists(path) || new FileInfo(path).Length < WindowsDiagnosticsConfig.MaxLogBytes)
        {
            return;
        }

        // With MaxLogFiles at 5, the kept set is the live log plus .1 to .4: .4 is deleted, then
        // .3 moves to .4, .2 to .3, .1 to .2, and the live log to .1.
        var oldest = path + $".{WindowsDiagnosticsConfig.MaxLogFiles - 1}";
        try
        {
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }
        }
        catch
        {
        }

        // Shifting from the highest index down means each move never overwrites a file that has
        // not been moved yet.
        for (var index = WindowsDiagnosticsConfig.MaxLogFiles - 2; index >= 1; index--)
        {
            var source = path + $".{index}";
            var destination = path + $".{index + 1}";
            try
            {
                if (File.Exists(source))
                {
                    File.Move(source, destination, overwrite: true);
                }
            }
            catch
            {
                // Retrying on the next event is sufficient.
            }
        }

        try
        {
            // If this rename fails, the live log keeps growing and rotation is tried again on the
            // next write.
            File.Move(path, path + ".1", overwrite: true);
        }
        catch
        {
            // Multiple tray processes can briefly contend for the rename.
        }
    }

    /// <summary>
    /// Example: "token\nAuthorization: Bearer abc" becomes "token Authorization: Bearer
    /// &lt;redacted&gt;" after the first pass, and SecretAssignment then turns it into "token
    /// Authorization=&lt;redacted&gt;".
    /// </summary>
    private static string Safe(string? raw, int maxLength)
    {
        var value = (raw ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ')
            .Trim();
        // Bearer first, so "Authorization: Bearer x" loses the token rather than only the scheme.
        value = BearerToken.Replace(value, "Bearer <redacted>");
        value = SecretAssignment.Replace(value, "$1=<redacted>");
        // The loop repeats until no double space remains, because one Replace pass only turns four
        // spaces into two.
        while (value.Contains("  ", StringComparison.Ordinal))
        {
            value = value.Replace("  ", " ", StringComparison.Ordinal);
        }

        // Clipping happens after redaction, so the length limit cannot cut a secret in a way that
        // hides it from the patterns.
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}

/// <summary>
/// Limits and file names used by the diagnostics code; MaxLogFiles counts the live log together
/// with its numbered backups.
/// </summary>
public static class WindowsDiagnosticsConfig
{
    // Detailed breadcrumbs are always enabled.
    public static readonly bool DetailedDiagnosticsEnabled = true;

    public const int MaxLogFiles = 5;
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes, which is 2 MiB.
    /// </summary>
    public const long MaxLogBytes = 2L * 1024L * 1024L;
    public const string IntegrityManifestFileName = "app-integrity.json";
    public const string RequiredProjectPriFileName = "ObriNix.Windows.pri";
}
