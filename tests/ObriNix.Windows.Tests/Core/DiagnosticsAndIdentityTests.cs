using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Core.Service;
using Xunit;

namespace ObriNix.Windows.Tests.Core;

public class DiagnosticsAndIdentityTests
{
    [Fact]
    public void LogRedactsSecretsAndKeepsTheLastCrash()
    {
        var marker = Guid.NewGuid().ToString("N");
        WindowsDiagnosticLog.WriteAlways("test", "secrets", $"{marker} vpn_token=abcdef123 password: hunter2; Authorization=Bearer sk-live-999 Authorization: Basic dXNlcjpwYXNz\nnext");
        WindowsDiagnosticLog.WriteCrash("test", "boom_" + marker, new InvalidOperationException("api_key=zzz failed"));

        var line = WindowsDiagnosticLog.ReadTail().Split('\n').Single(entry => entry.Contains(marker) && entry.Contains("stage=secrets"));
        Assert.Contains("vpn_token=<redacted>", line);
        Assert.Contains("password=<redacted>", line);
        Assert.DoesNotContain("abcdef123", line);
        Assert.DoesNotContain("hunter2", line);
        Assert.DoesNotContain("sk-live-999", line);
        Assert.DoesNotContain("dXNlcjpwYXNz", line);
        Assert.Contains("next", line);

        var crash = WindowsDiagnosticLog.ReadLastCrash();
        Assert.StartsWith("historical=false;", crash);
        Assert.Contains("stage=boom_" + marker, crash);
        Assert.Contains("api_key=<redacted>", crash);
        Assert.DoesNotContain("zzz", crash);
    }

    [Fact]
    public void TaskAndPipeNamesAreStablePerSid()
    {
        const string sid = "S-1-5-21-1004336348-1177238915-682003330-1001";

        var task = WindowsRuntimeIdentity.TaskNameForSid(sid);
        var pipe = WindowsRuntimeIdentity.PipeNameForSid(sid);

        Assert.Matches("^RENDAREN Tunnel Runtime [0-9A-F]{12}$", task);
        Assert.Equal(task[^12..], pipe[^12..]);
        Assert.StartsWith("ObriNix.Helper.v2.", pipe);
        Assert.Equal(task, WindowsRuntimeIdentity.TaskNameForSid("  " + sid + "\t"));
        Assert.Equal(pipe, WindowsRuntimeIdentity.PipeNameForSid(sid + " "));
        Assert.NotEqual(task, WindowsRuntimeIdentity.TaskNameForSid(sid[..^1] + "2"));
        Assert.NotEqual(pipe, WindowsRuntimeIdentity.PipeNameForSid(sid[..^1] + "2"));
        Assert.Throws<ArgumentException>(() => WindowsRuntimeIdentity.TaskNameForSid(" "));
    }
}
