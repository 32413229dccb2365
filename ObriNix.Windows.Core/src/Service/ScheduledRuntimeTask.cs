/*
 * Creates, starts, queries and deletes one task in the root folder of the Windows Task Scheduler
 * through its late-bound COM API. Each public method first checks the name with RequireTaskName,
 * then creates a new Schedule.Service object, connects, and opens the root folder "\". It then
 * works through dynamic calls and, in a finally block, passes the service, folder and task objects
 * it holds to ReleaseCom in reverse order. No state is kept between calls. Run and
 * DescribeRunState only find the task after Register has created it, and Unregister accepts a task
 * that is already gone.
 */
using System.Runtime.InteropServices;

namespace ObriNix.Windows.Core.Service;

/// <summary>
/// Registers an on-demand Windows Task Scheduler task that runs the helper
/// elevated under the interactive user's token, hidden from the task list.
/// </summary>
public static class ScheduledRuntimeTask
{
    /// <summary>
    /// Task Scheduler enumeration values are passed as plain ints because the COM API is called
    /// through dynamic. Create-or-update lets Register replace an existing task with the same name.
    /// </summary>
    private const int TASK_CREATE_OR_UPDATE = 6;
    private const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
    private const int TASK_RUNLEVEL_HIGHEST = 1;
    private const int TASK_ACTION_EXEC = 0;
    private const int TASK_INSTANCES_IGNORE_NEW = 2;

    /// <summary>Create or replace an on-demand task under the given user's SID.</summary>
    public static void Register(string taskName, string helperPath, string userSid)
    {
        // A null helper path becomes empty, which Path.GetFullPath rejects. The full path keeps
        // the task action independent of the caller's current directory, and the file must exist
        // at the time of registration.
        string normalizedTaskName = RequireTaskName(taskName);
        string normalizedHelperPath = Path.GetFullPath((helperPath ?? string.Empty).Trim());
        if (!File.Exists(normalizedHelperPath))
            throw new FileNotFoundException("TunFox helper executable is missing", normalizedHelperPath);
        if (string.IsNullOrWhiteSpace((userSid ?? string.Empty).Trim()))
            throw new ArgumentException("Task user SID is missing", nameof(userSid));

        // These are declared outside the try so the finally block can release whatever was created
        // before a failure. Any that are still null are skipped by ReleaseCom.
        object? service = null;
        object? rootFolder = null;
        object? definition = null;
        object? execAction = null;
        try
        {
            Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException(
                    "Windows Task Scheduler COM service is unavailable.");
            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException(
                    "Cannot create Windows Task Scheduler COM service.");
            dynamic dynamicService = service;
            dynamicService.Connect();

            dynamic dynamicRootFolder = dynamicService.GetFolder("\\");
            rootFolder = dynamicRootFolder;
            dynamic dynamicDefinition = dynamicService.NewTask(0);
            definition = dynamicDefinition;
            dynamicDefinition.RegistrationInfo.Description =
                "TunFox on-demand elevated VPN runtime. Starts only when " +
                "TunFox requests a connection.";

            // The task runs as the given SID with that user's interactive token at the highest run
            // level. It therefore starts with the user's elevated rights in their own session, and
            // needs no stored password.
            dynamicDefinition.Principal.UserId = userSid;
            dynamicDefinition.Principal.LogonType = TASK_LOGON_INTERACTIVE_TOKEN;
            dynamicDefinition.Principal.RunLevel = TASK_RUNLEVEL_HIGHEST;

            dynamicDefinition.Settings.Enabled = true;
            // The definition has no triggers, so the task starts only on demand. It is not started
            // late after a missed start, and battery state neither blocks nor stops it.
            dynamicDefinition.Settings.Hidden = true;
            dynamicDefinition.Settings.AllowDemandStart = true;
            dynamicDefinition.Settings.StartWhenAvailable = false;
            dynamicDefinition.Settings.DisallowStartIfOnBatteries = false;
            dynamicDefinition.Settings.StopIfGoingOnBatteries = false;
            // PT0S is a zero ISO 8601 duration, which the Task Scheduler treats as no run time
            // limit. With ignore-new, a demand start while an instance is running is dropped
            // rather than queued or run in parallel.
            dynamicDefinition.Settings.ExecutionTimeLimit = "PT0S";
            dynamicDefinition.Settings.MultipleInstances = TASK_INSTANCES_IGNORE_NEW;

            dynamic action = dynamicDefinition.Actions.Create(TASK_ACTION_EXEC);
            execAction = action;
            // The helper runs from its own directory. The base-directory fallback applies only
            // when GetDirectoryName returns null, as it does for a root path.
            action.Path = normalizedHelperPath;
            action.Arguments = "--scheduled";
            action.WorkingDirectory = Path.GetDirectoryName(normalizedHelperPath)
                ?? AppContext.BaseDirectory;

            // The same SID and interactive-token logon are given again here, and the password
            // argument is null.
            dynamicRootFolder.RegisterTaskDefinition(
                normalizedTaskName,
                dynamicDefinition,
                TASK_CREATE_OR_UPDATE,
                userSid,
                null,
                TASK_LOGON_INTERACTIVE_TOKEN,
                null);
        }
        finally
        {
            // Each ReleaseCom swallows its own errors, so one failed release neither skips the
            // others nor replaces an exception thrown in the try block.
            ReleaseCom(execAction);
            ReleaseCom(definition);
            ReleaseCom(rootFolder);
            ReleaseCom(service);
        }
    }

    /// <summary>
    /// Returns a one-line diagnostic string and does not throw for query errors; only an invalid
    /// name throws, before the try. For example, state 3 with result 0 gives "state=ready(3);
    /// LastTaskResult=success(0x00000000); last_run=" followed by the round-trip ("O") timestamp.
    /// </summary>
    public static string DescribeRunState(string taskName)
    {
        string normalizedTaskName = RequireTaskName(taskName);
        object? service = null;
        object? rootFolder = null;
        object? task = null;
        try
        {
            Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException(
                    "Windows Task Scheduler COM service is unavailable.");
            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException(
                    "Cannot create Windows Task Scheduler COM service.");
            dynamic dynamicService = service;
            dynamicService.Connect();
            dynamic dynamicRootFolder = dynamicService.GetFolder("\\");
            rootFolder = dynamicRootFolder;
            dynamic dynamicTask = dynamicRootFolder.GetTask(normalizedTaskName);
            task = dynamicTask;
            // The result is cast to uint unchecked so that negative ints print as eight hex
            // digits. For example, -1 prints as 0xFFFFFFFF.
            int state = (int)dynamicTask.State;
            int lastResult = (int)dynamicTask.LastTaskResult;
            DateTime lastRunTime = (DateTime)dynamicTask.LastRunTime;
            return $"state={TaskStateLabel(state)}({state}); LastTaskResult={TaskResultLabel(lastResult)}" +
                $"(0x{unchecked((uint)lastResult):X8}); last_run={lastRunTime:O}";
        }
        catch (Exception exception) when (unchecked((uint)exception.HResult) == 0x80070002)
        {
            // HResult 0x80070002 is reported as a missing task. Any other failure becomes
            // query-failed, with the exception type name and its HResult in hex.
            return "task=missing";
        }
        catch (Exception ex)
        {
            return $"task=query-failed:{ex.GetType().Name}:0x{unchecked((uint)ex.HResult):X8}";
        }
        finally
        {
            ReleaseCom(task);
            ReleaseCom(rootFolder);
            ReleaseCom(service);
        }
    }

    /// <summary>
    /// Values 0 to 4 get names, and any other value keeps its number. For example, 7 gives
    /// "state-7".
    /// </summary>
    private static string TaskStateLabel(int state)
    {
        return state switch
        {
            0 => "unknown",
            1 => "disabled",
            2 => "queued",
            3 => "ready",
            4 => "running",
            _ => "state-" + state.ToString(),
        };
    }

    /// <summary>
    /// The comparison is done on uint so negative ints can match hex patterns. An unmatched code
    /// gives the plain label "result", and the caller appends the hex value. For example, 1 gives
    /// "result(0x00000001)".
    /// </summary>
    private static string TaskResultLabel(int result)
    {
        return unchecked((uint)result) switch
        {
            0x00000000 => "success",
            0x00041300 => "ready",
            0x00041301 => "running",
            0x00041302 => "disabled",
            0x00041303 => "not-run",
            0x00041304 => "no-more-runs",
            0x00041305 => "not-scheduled",
            0x00041306 => "terminated",
            0x00041307 => "no-valid-triggers",
            0x00041308 => "event-trigger",
            _ => "result",
        };
    }

    /// <summary>
    /// Starts the registered task now. The Task Scheduler runs it elevated, so the app needs no new
    /// UAC prompt; a start while it already runs is ignored by the task's instance policy.
    /// </summary>
    public static void Run(string taskName)
    {
        string normalizedTaskName = RequireTaskName(taskName);
        object? service = null;
        object? rootFolder = null;
        object? task = null;
        object? runningTask = null;
        try
        {
            Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException(
                    "Windows Task Scheduler COM service is unavailable.");
            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException(
                    "Cannot create Windows Task Scheduler COM service.");
            dynamic dynamicService = service;
            dynamicService.Connect();
            dynamic dynamicRootFolder = dynamicService.GetFolder("\\");
            rootFolder = dynamicRootFolder;
            dynamic dynamicTask = dynamicRootFolder.GetTask(normalizedTaskName);
            task = dynamicTask;
            // Passing null gives the task no parameters. The returned running-task object is kept
            // only so it can be released. If the task does not exist, GetTask throws and the
            // exception reaches the caller, unlike in DescribeRunState.
            runningTask = dynamicTask.Run(null);
        }
        finally
        {
            ReleaseCom(runningTask);
            ReleaseCom(task);
            ReleaseCom(rootFolder);
            ReleaseCom(service);
        }
    }

    /// <summary>
    /// Deleting a task that is not there is treated as success, so calling this twice does no harm.
    /// </summary>
    public static void Unregister(string taskName)
    {
        string normalizedTaskName = RequireTaskName(taskName);
        object? service = null;
        object? rootFolder = null;
        try
        {
            Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException(
                    "Windows Task Scheduler COM service is unavailable.");
            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException(
                    "Cannot create Windows Task Scheduler COM service.");
            dynamic dynamicService = service;
            dynamicService.Connect();
            dynamic dynamicRootFolder = dynamicService.GetFolder("\\");
            rootFolder = dynamicRootFolder;
            try
            {
                // The second argument is a flags value and is passed as 0.
                dynamicRootFolder.DeleteTask(normalizedTaskName, 0);
            }
            catch (Exception exception) when (unchecked((uint)exception.HResult) == 0x80070002)
            {
                // The task does not exist; nothing to remove.
            }
        }
        finally
        {
            ReleaseCom(rootFolder);
            ReleaseCom(service);
        }
    }

    /// <summary>
    /// Trims the name, then rejects an empty name or one containing either slash, so it cannot name
    /// a path into a subfolder. For example, " Foo " becomes "Foo", and "a\b" throws
    /// ArgumentException.
    /// </summary>
    private static string RequireTaskName(string taskName)
    {
        string normalized = (taskName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Contains('\\') ||
            normalized.Contains('/'))
        {
            throw new ArgumentException(
                "Invalid Windows Task Scheduler task name",
                nameof(taskName));
        }
        return normalized;
    }

    private static void ReleaseCom(object? value)
    {
        // Null and non-COM values are ignored. FinalReleaseComObject drops the runtime wrapper's
        // reference count to zero at once, so the object must not be used after this call. Any
        // exception from the release is ignored.
        if (value is not null && Marshal.IsComObject(value))
        {
            try
            {
                Marshal.FinalReleaseComObject(value);
            }
            catch
            {
                // COM object ownership is cleanup-only here.
            }
        }
    }
}
