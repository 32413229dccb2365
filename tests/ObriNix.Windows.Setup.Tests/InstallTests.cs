/*
 * Drives the setup program's Install against temporary folders and a stub payload, checking the
 * copied files, the desktop shortcut, the recorded install folder and the progress reports, and
 * that a failed copy halts the sequence. The first test accepts the task-registration step failing
 * off Windows and asserts the wrapped error there. It cleans up the registry, shortcut and folders
 * in a finally block.
 */
using Microsoft.Win32;
using ObriNix.Windows.Setup;
using Xunit;

namespace ObriNix.Windows.Setup.Tests;

public class InstallTests
{
    [Fact]
    public void InstallCopiesThePayloadMakesTheShortcutAndRecordsTheFolderBeforeTheTaskStep()
    {
        var installPath = Path.Combine(Path.GetTempPath(), "tunfox-install-" + Guid.NewGuid().ToString("N"));
        // Install copies from Program.PayloadDirectory, so the test fills that folder with three
        // stub files whose texts are compared after copying.
        var payload = Program.PayloadDirectory;
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TunFox.url");
        Directory.CreateDirectory(Path.Combine(payload, "runtimes"));
        File.WriteAllText(Path.Combine(payload, "ObriNix.Windows.exe"), "app");
        File.WriteAllText(Path.Combine(payload, "ObriNix.Windows.Helper.exe"), "helper");
        File.WriteAllText(Path.Combine(payload, "runtimes", "sing-box.exe"), "core");
        var reports = new List<string>();
        try
        {
            // Record.Exception captures a failure instead of throwing it, so the file, shortcut
            // and registry asserts still run when only the task step fails.
            var error = Record.Exception(() => Program.Install(installPath, true, reports.Add));

            Assert.Equal("app", File.ReadAllText(Path.Combine(installPath, "ObriNix.Windows.exe")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(installPath, "runtimes", "sing-box.exe")));
            Assert.Contains("URL=" + new Uri(Path.Combine(installPath, "ObriNix.Windows.exe")).AbsoluteUri, File.ReadAllLines(shortcut));
            Assert.Equal(installPath, Program.ExistingOrDefaultInstallDirectory());
            // Four reports are expected, the last one being the registration message; since the
            // recorded folder is already readable here, it was written before that step ran.
            Assert.Equal(4, reports.Count);
            Assert.StartsWith("Регистрирую", reports[3]);
            // Windows-only: the user's SID and Task Scheduler COM are not implemented under Mono.
            // On Windows the same call registers the task and ends without an error.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Off Windows the registration failure arrives as an InvalidOperationException
                // with the registration message and a NotImplementedException inside, after the
                // copy, shortcut and registry write have already happened.
                var failure = Assert.IsType<InvalidOperationException>(error);
                Assert.StartsWith("Не удалось зарегистрировать VPN runtime", failure.Message);
                Assert.IsType<NotImplementedException>(failure.InnerException);
            }
        }
        finally
        {
            // Cleanup runs even when an assert fails, removing the recorded folder value, the
            // desktop shortcut, the shared payload and the install folder.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TunFox", false);
            File.Delete(shortcut);
            Directory.Delete(payload, true);
            if (Directory.Exists(installPath)) Directory.Delete(installPath, true);
        }

        // Runs after cleanup: with the registry key gone, the lookup falls back to its default
        // folder.
        Assert.EndsWith("TunFox", Program.ExistingOrDefaultInstallDirectory());
    }

    [Fact]
    public void AFailedCopyStopsBeforeLaterSteps()
    {
        var reports = new List<string>();

        // This test creates no payload, so the copy step fails and the single report shows that no
        // later step was started.
        var error = Assert.Throws<InvalidOperationException>(() =>
            Program.Install(Path.Combine(Path.GetTempPath(), "tunfox-" + Guid.NewGuid().ToString("N")), true, reports.Add));

        Assert.StartsWith("Не удалось скопировать файлы", error.Message);
        Assert.Single(reports);
    }
}
