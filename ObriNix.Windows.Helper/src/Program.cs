/*
 * Runs an elevated helper that, when started with --scheduled, opens a named pipe only the current
 * user can access, waits up to 30 seconds for one client and then answers newline-delimited JSON
 * requests by forwarding connect, disconnect, status and shutdown to a process manager, writing
 * one JSON reply line per request. A startup diagnostic file is overwritten at each phase
 * (starting, ready, connected, exited) so the helper's latest state can be read from outside. The
 * manager is stopped through HelperLifetime whenever the request loop is left, including by an
 * exception. Exit codes are 0 for normal end, 2 for any exception, 3 for a missing mode flag and 4
 * for a connection timeout.
 */
using System.Security.AccessControl;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Core.Service;
namespace ObriNix.Windows.Helper;
internal static class Program
{
    /// <summary>
    /// Replies are written without a byte-order mark, so the client's first line starts directly
    /// with JSON.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom=new(false);
    static async Task<int> Main(string[] args)
    {
        try
        {
            WindowsDiagnosticLog.WriteDetailed(
                "helper",
                "process_start",
                "args="+string.Join(",",args.Select(SafeDiagnostic)));
            // The flag match is case-insensitive; any start without it logs and returns 3.
            if(HasArg(args,"--scheduled"))
            {
                WriteStartupDiagnostic("starting");
                WindowsDiagnosticLog.WriteDetailed("helper","scheduled_start");
                // Throws when not elevated, which the catch below turns into exit code 2.
                EnsureAdministrator();
                WindowsDiagnosticLog.WriteDetailed("helper","administrator_ok");
                return await RunScheduledAsync();
            }
            WindowsDiagnosticLog.WriteAlways(
                "helper",
                "invalid_start_mode",
                "missing --scheduled");
            return 3;
        }
        catch(Exception ex)
        {
            // The HResult is shown as unsigned 8-digit hex, e.g. -2147024891 becomes 0x80070005.
            WriteStartupDiagnostic(
                "failed type="+ex.GetType().Name+
                " hresult=0x"+unchecked((uint)ex.HResult).ToString("X8")+
                " message="+SafeDiagnostic(ex.Message));
            WindowsDiagnosticLog.WriteAlways("helper","process_failed",null,ex);
            return 2;
        }
    }

    private static async Task<int> RunScheduledAsync()
    {
        // The pipe exists before "ready" is written, so a client that sees ready can connect at
        // once.
        using var pipe=CreateOwnerPipe();
        WindowsDiagnosticLog.WriteDetailed(
            "helper",
            "pipe_created",
            "pipe="+WindowsRuntimeIdentity.PipeName);
        WriteStartupDiagnostic("ready");
        // If no client connects within 30 seconds, the wait is cancelled and the helper returns 4.
        using var connectCts=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await pipe.WaitForConnectionAsync(connectCts.Token);
        }
        catch(OperationCanceledException)
        {
            WindowsDiagnosticLog.WriteAlways(
                "helper",
                "pipe_wait_timeout",
                "no GUI connection within 30 seconds");
            WriteStartupDiagnostic("exited:pipe-wait-timeout");
            return 4;
        }
        WindowsDiagnosticLog.WriteDetailed("helper","pipe_connected");
        WriteStartupDiagnostic("connected");
        // Usings dispose in reverse order, so reader and writer (both leaving the pipe open) go
        // first, then the manager is stopped, and the pipe closes last.
        using var coreLifetime=new HelperLifetime(new SingBoxProcessManager());
        // AutoFlush sends each reply line to the client as soon as it is written.
        using var writer=new StreamWriter(pipe,Utf8NoBom,4096,true){AutoFlush=true};
        using var reader=new StreamReader(pipe,Utf8NoBom,false,4096,true);
        using var lifetime=new CancellationTokenSource();
        while(!lifetime.IsCancellationRequested&&pipe.IsConnected)
        {
            string? line;
            try{line=await reader.ReadLineAsync(lifetime.Token);}
            catch(OperationCanceledException){break;}
            // A null line (client closed), a blank line or one over 65536 characters ends the
            // session without a reply.
            if(string.IsNullOrWhiteSpace(line)||line.Length>65536)break;
            // Malformed JSON throws here; the exception leaves the loop, the manager is stopped on
            // disposal, and Main returns 2.
            var request=JsonSerializer.Deserialize<TunnelServiceRequest>(line,TunnelServiceProtocol.Json);
            if(request is null)break;
            // Normalising means " Status " matches "status", and a null operation becomes empty
            // and gets the unknown-operation reply.
            var operation=(request.Operation??string.Empty).Trim().ToLowerInvariant();
            // Status is polled routinely, so it is left out of request logging and logged on reply
            // only when it fails.
            var routineStatus=operation=="status";
            if(!routineStatus)
            {
                WindowsDiagnosticLog.WriteDetailed(
                    "helper",
                    "request_received",
                    "operation="+SafeDiagnostic(operation));
            }
            if(operation=="shutdown")
            {
                // Stopping uses no cancellation so it runs to completion before the result is sent
                // and the helper returns 0.
                var stopped=await coreLifetime.Manager.StopAsync(CancellationToken.None);
                await writer.WriteLineAsync(JsonSerializer.Serialize(stopped,TunnelServiceProtocol.Json));
                WriteStartupDiagnostic("exited:shutdown");
                return 0;
            }
            TunnelServiceReply reply=operation switch
            {
                "connect" when request.Connect is not null => await coreLifetime.Manager.ConnectAsync(request.Connect,lifetime.Token),
                "disconnect" => await coreLifetime.Manager.StopAsync(lifetime.Token),
                "status" => coreLifetime.Manager.GetStatus(),
                _ => new TunnelServiceReply(false,"failed","","","Unknown helper operation","protocol","",0L,0L)
            };
            if(!routineStatus||!reply.Ok||string.Equals(
                   reply.State,
                   "failed",
                   StringComparison.OrdinalIgnoreCase))
            {
                WindowsDiagnosticLog.WriteDetailed(
                    "helper",
                    "reply_sent",
                    $"operation={SafeDiagnostic(operation)};ok={reply.Ok};state={SafeDiagnostic(reply.State)};stage={SafeDiagnostic(reply.Stage)}");
            }
            await writer.WriteLineAsync(JsonSerializer.Serialize(reply,TunnelServiceProtocol.Json));
        }
        WindowsDiagnosticLog.WriteDetailed("helper","pipe_loop_end");
        WriteStartupDiagnostic("exited:pipe-closed");
        return 0;
    }

    private static NamedPipeServerStream CreateOwnerPipe()
    {
        using var identity=WindowsIdentity.GetCurrent();
        var user=identity.User??throw new InvalidOperationException("Cannot resolve the scheduled runtime user SID.");
        var security=new PipeSecurity();
        // Inherited rules are dropped, so the single explicit rule for the current user is the
        // pipe's whole access list.
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(user);
        security.AddAccessRule(new PipeAccessRule(user,PipeAccessRights.FullControl,AccessControlType.Allow));
        // One server instance lets only one client connect; buffer sizes of 0 leave sizing to the
        // system.
        return NamedPipeServerStreamAcl.Create(
            WindowsRuntimeIdentity.PipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security);
    }
    private static void WriteStartupDiagnostic(string message)
    {
        try
        {
            var path=WindowsRuntimeIdentity.HelperStartupDiagnosticPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each call overwrites the file, so it holds only the most recent phase.
            File.WriteAllText(
                path,
                $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} {SafeDiagnostic(message)}");
        }
        catch
        {
            // Best effort only. The pipe remains the IPC contract.
        }
    }
    private static string SafeDiagnostic(string? value)
    {
        // Line breaks become spaces so each diagnostic entry stays on one line, and text is cut to
        // 600 characters.
        var single=(value??string.Empty).Replace('\r',' ').Replace('\n',' ').Trim();
        return single.Length<=600?single:single[..600];
    }
    private static bool HasArg(string[] args,string name)=>args.Any(value=>string.Equals(value,name,StringComparison.OrdinalIgnoreCase));
    private static void EnsureAdministrator()
    {
        using var identity=WindowsIdentity.GetCurrent();
        if(!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))throw new InvalidOperationException("TunFox helper requires elevation.");
    }

    /// <summary>
    /// Ties stopping the manager to disposal; the stop runs synchronously and its errors are
    /// ignored, so cleanup cannot replace an exception already leaving the loop.
    /// </summary>
    private sealed class HelperLifetime:IDisposable
    {
        public SingBoxProcessManager Manager{get;}
        public HelperLifetime(SingBoxProcessManager manager)=>Manager=manager;
        public void Dispose()
        {
            try{Manager.StopAsync(CancellationToken.None).GetAwaiter().GetResult();}catch{}
        }
    }
}
