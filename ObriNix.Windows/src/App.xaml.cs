/*
 * Runs the WinUI app's startup: it logs the environment, hooks three unhandled-exception sources,
 * runs a file integrity check and loads XAML, then in OnLaunched lets only one GUI per user key
 * run. A named global mutex decides which process owns the GUI, and a named auto-reset event lets
 * a later launch wake it. A background loop polls that event and queues Activate onto the window's
 * dispatcher. The window's Closed handler cancels the loop and disposes the event and mutex, so
 * these fields are shared by the launch path, the loop and the close path.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Core.Service;

namespace ObriNix.Windows;

public partial class App : Application
{
    private Window? _window;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _activationSignal;
    private CancellationTokenSource? _activationStop;

    public App()
    {
        WindowsDiagnosticLog.WriteAlways(
            "gui",
            "app_ctor_enter",
            $"detailed={WindowsDiagnosticsConfig.DetailedDiagnosticsEnabled};os={Environment.OSVersion.VersionString};base={AppContext.BaseDirectory}");
        // These handlers are attached before anything else in the constructor runs, so later
        // startup failures also reach the log.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        UnhandledException += App_UnhandledException;
        RunStartupIntegrityCheck();
        try
        {
            this.InitializeComponent();
            WindowsDiagnosticLog.WriteDetailed("gui", "xaml_init_ok");
        }
        catch (Exception error)
        {
            WindowsDiagnosticLog.WriteCrash("gui", "xaml_init_failed", error);
            throw;
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        WindowsDiagnosticLog.WriteDetailed("gui", "on_launched_enter");
        try
        {
            // Only one GUI process per user may own the helper connection.
            // A second launch signals the running instance to come forward
            // and then exits.
            var userKey = WindowsRuntimeIdentity.UserKey;
            // The event is created before the mutex check because a duplicate launch needs it to
            // signal; the same name opens the same kernel event in both processes, and auto-reset
            // means each Set releases one wait.
            _activationSignal = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                $"Global\\TunFox.GUI.Activate.{userKey}");
            var mutexName = $@"Global\TunFox.GUI.{userKey}";
            _instanceMutex = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
            // When the name already existed, this process did not get ownership, so the mutex is
            // disposed without ReleaseMutex.
            if (!createdNew)
            {
                _instanceMutex.Dispose();
                _instanceMutex = null;
                // One Set wakes the running instance's loop once, and this process then exits
                // without creating a window.
                _activationSignal.Set();
                _activationSignal.Dispose();
                _activationSignal = null;
                WindowsDiagnosticLog.WriteAlways(
                    "gui",
                    "duplicate_gui_blocked",
                    "Existing GUI keeps exclusive helper/pipe ownership.");
                Exit();
                return;
            }

            // Created before the window so the Closed handler can always cancel the activation
            // loop.
            _activationStop = new CancellationTokenSource();
            _window = new MainWindow();
            _window.Closed += delegate
            {
                // Cancelling first stops the loop; if it is inside WaitOne when the event is
                // disposed, its next WaitOne throws ObjectDisposedException, which also ends the
                // loop.
                _activationStop?.Cancel();
                _activationSignal?.Dispose();
                _activationSignal = null;
                try
                {
                    _instanceMutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // The closing thread does not own the mutex; the OS
                    // releases it when the process exits.
                }
                _instanceMutex?.Dispose();
                _instanceMutex = null;
            };
            _window.Activate();

            // The loop captures locals rather than reading the fields, which the Closed handler
            // sets to null.
            var signal = _activationSignal;
            var stop = _activationStop.Token;
            var activeWindow = _window;
            _ = Task.Run(delegate
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        // The 500 ms timeout bounds how long the loop takes to notice
                        // cancellation; a timeout only rechecks the token.
                        if (!signal.WaitOne(TimeSpan.FromMilliseconds(500)))
                        {
                            continue;
                        }
                        // The wait runs on a thread-pool thread, so activation is queued onto the
                        // window's UI dispatcher, and TryEnqueue's result is ignored.
                        activeWindow.DispatcherQueue.TryEnqueue(delegate
                        {
                            activeWindow.Activate();
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
            });
            WindowsDiagnosticLog.WriteAlways("gui", "main_window_activated");
        }
        catch (Exception error)
        {
            WindowsDiagnosticLog.WriteCrash("gui", "main_window_launch_failed", error);
            throw;
        }
    }

    private static void RunStartupIntegrityCheck()
    {
        // Any failure is logged and swallowed, so a failed check never stops startup.
        try
        {
            var integrity = FileIntegrityVerifier.Verify(
                AppContext.BaseDirectory,
                WindowsDiagnosticsConfig.DetailedDiagnosticsEnabled);
            WindowsDiagnosticLog.WriteAlways(
                "gui",
                "startup_integrity",
                integrity.ToDiagnosticString());
        }
        catch (Exception error)
        {
            WindowsDiagnosticLog.WriteAlways(
                "gui",
                "startup_integrity_failed",
                exception: error);
        }
    }

    private static void CurrentDomain_UnhandledException(
        object sender,
        System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; the as-cast then passes null, and the
        // terminating flag is still recorded.
        WindowsDiagnosticLog.WriteCrash(
            "gui",
            "appdomain_unhandled_exception",
            e.ExceptionObject as Exception,
            $"terminating={e.IsTerminating}");
    }

    private static void TaskScheduler_UnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        WindowsDiagnosticLog.WriteAlways(
            "gui",
            "task_unobserved_exception",
            exception: e.Exception);
        // Marking the exception observed makes the runtime treat it as handled after it is logged.
        e.SetObserved();
    }

    private static void App_UnhandledException(
        object sender,
        Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Handled is left unset, so the exception keeps its default outcome after logging.
        WindowsDiagnosticLog.WriteCrash(
            "gui",
            "winui_unhandled_exception",
            e.Exception);
    }
}
