using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using ObriNix.Windows.Core.Service;

namespace ObriNix.Windows.Setup;

/// <summary>
/// Starts the installer window and does its work: copies the payload, makes the shortcut, records
/// the folder and registers the on-demand runtime task.
/// </summary>
internal static class Program
{
    private const string ProductName = "TunFox";
    /// <summary>The site whose offer and privacy pages the terms link.</summary>
    private const string WebsiteUrl = "https://vpn-service.example/";
    private const string AppExecutableName = "ObriNix.Windows.exe";
    private const string HelperExecutableName = "ObriNix.Windows.Helper.exe";
    private const string InstallKeyPath = @"Software\TunFox";
    private const string InstallDirectoryValue = "InstallDirectory";

    /// <summary>
    /// The published app, the helper and sing-box.exe, in a "payload" folder beside the installer.
    /// </summary>
    internal static string PayloadDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload");

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }

    /// <summary>
    /// The folder of an existing install, so a reinstall goes there; otherwise Program Files\TunFox.
    /// </summary>
    internal static string ExistingOrDefaultInstallDirectory()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(InstallKeyPath))
        {
            if (key?.GetValue(InstallDirectoryValue) is string recorded && Directory.Exists(recorded))
            {
                return recorded;
            }
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);
    }

    /// <summary>
    /// Runs on a worker thread. Each step reports its status first and, when it fails, throws with a
    /// message the window shows. The Windows-only Task Scheduler step comes last.
    /// </summary>
    internal static void Install(string installPath, bool desktopShortcut, Action<string> report)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            throw new ArgumentException("Укажите папку установки.", nameof(installPath));
        }

        var target = Path.GetFullPath(installPath);
        Step(report, "Копирую файлы TunFox…", "Не удалось скопировать файлы", () => CopyPayload(target));
        if (desktopShortcut)
        {
            Step(report, "Создаю ярлык на рабочем столе…", "Не удалось создать ярлык", () => CreateDesktopShortcut(target));
        }

        Step(report, "Сохраняю папку установки…", "Не удалось сохранить папку установки", () =>
        {
            using var key = Registry.CurrentUser.CreateSubKey(InstallKeyPath);
            key.SetValue(InstallDirectoryValue, target);
        });
        Step(report, "Регистрирую скрытый VPN runtime…", "Не удалось зарегистрировать VPN runtime в планировщике заданий", () =>
        {
            var sid = WindowsRuntimeIdentity.CurrentUserSid;
            ScheduledRuntimeTask.Register(
                WindowsRuntimeIdentity.TaskNameForSid(sid),
                Path.Combine(target, HelperExecutableName),
                sid);
        });
    }

    /// <summary>
    /// After the window closes on a finished install. Launch failures are swallowed, as the
    /// window's link handler does.
    /// </summary>
    internal static void CompleteInstallActions(string installPath, bool openWebsite, bool launchApp)
    {
        if (openWebsite)
        {
            TryStart(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }

        if (launchApp)
        {
            TryStart(new ProcessStartInfo(Path.Combine(installPath, AppExecutableName))
            {
                UseShellExecute = true,
                WorkingDirectory = installPath,
            });
        }
    }

    private static void Step(Action<string> report, string status, string failure, Action action)
    {
        report(status);
        try
        {
            action();
        }
        catch (Exception error)
        {
            throw new InvalidOperationException(failure + ": " + error.Message, error);
        }
    }

    private static void CopyPayload(string target)
    {
        var payload = Path.GetFullPath(PayloadDirectory).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var source in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, source.Substring(payload.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, true);
        }
    }

    /// <summary>An Internet shortcut (.url) to the installed app, which Windows opens as is.</summary>
    private static void CreateDesktopShortcut(string target)
    {
        var app = Path.Combine(target, AppExecutableName);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        File.WriteAllLines(Path.Combine(desktop, ProductName + ".url"), new[]
        {
            "[InternetShortcut]",
            "URL=" + new Uri(app).AbsoluteUri,
            "IconFile=" + app,
            "IconIndex=0",
        });
    }

    private static void TryStart(ProcessStartInfo info)
    {
        try
        {
            Process.Start(info)?.Dispose();
        }
        catch
        {
            // Nothing is left to do for a closed installer.
        }
    }
}
