/*
 * Runs WindowsMonitor for metrics, service status, failure classes and test-connection messages.
 * The constructor publishes the expected user and password in WELRALIN_STUB_WINDOWS_* environment
 * variables, which a child process inherits by default. It also starts the loopback listener on
 * 5985, and Dispose stops it. xUnit builds a new instance for each test, so every test starts with
 * the listener up.
 */
using System.Net;
using System.Net.Sockets;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

/// <summary>
/// WindowsMonitor runs stubs/powershell.exe (first on the PATH that tests/run.sh sets), which
/// stands in for PowerShell and the Windows host; a listener on 5985 stands in for its WinRM port.
/// </summary>
public class WindowsMonitorTests : IDisposable
{
    private const string Host = "127.0.0.1", User = "Administrator", Password = "Windows-pw";
    /// <summary>
    /// The port is fixed, so construction fails if something else already holds 5985.
    /// </summary>
    private readonly TcpListener winRm = new(IPAddress.Loopback, 5985);
    private readonly WindowsMonitor monitor = new();

    public WindowsMonitorTests()
    {
        Environment.SetEnvironmentVariable("WELRALIN_STUB_WINDOWS_USER", User);
        Environment.SetEnvironmentVariable("WELRALIN_STUB_WINDOWS_PASSWORD", Password);
        winRm.Start();
    }

    public void Dispose() => winRm.Stop();

    [Fact]
    public async Task RefreshOfAWindowsDevice_GivesMetricsAndServiceStatus()
    {
        // The fourth argument names the service whose status is reported in ServiceStatus.
        var result = await monitor.GetMetricsAsync(Host, User, Password, "dotnet");
        Assert.True(result.Success, result.Message);
        Assert.Equal(("Healthy", "Active"), (result.Status, result.ServiceStatus));
        Assert.All(new[] { result.Metrics!.CpuPercent, result.Metrics.MemoryPercent, result.Metrics.DiskPercent }, v => Assert.InRange(v, 0, 100));
        Assert.StartsWith("up ", result.Metrics.Uptime);

        // An unknown service still gives a result, with the service reported as "Not Found".
        Assert.Equal("Not Found", (await monitor.GetMetricsAsync(Host, User, Password, "welralin-not-running")).ServiceStatus);
    }

    [Fact]
    public async Task GetMetrics_ClassifiesTheFailures()
    {
        var denied = await monitor.GetMetricsAsync(Host, User, "wrong password");
        Assert.Equal("Auth Failed", denied.Status);
        Assert.StartsWith("Windows authentication failed.", denied.Message);
        Assert.Null(denied.Metrics);

        // A blank host is classed as "Error", while an empty user is classed as "Auth Failed".
        Assert.Equal("Error", (await monitor.GetMetricsAsync(" ", User, Password)).Status);
        Assert.Equal("Auth Failed", (await monitor.GetMetricsAsync(Host, "", Password)).Status);

        // With the listener stopped, the monitor is expected to report WinRM as unavailable rather
        // than an authentication or general error.
        winRm.Stop();
        Assert.Equal("WinRM Unavailable", (await monitor.GetMetricsAsync(Host, User, Password)).Status);
    }

    [Fact]
    public async Task TestConnection_GivesTheDialogsMessages()
    {
        Assert.Equal((true, "Windows connection successful."), await monitor.TestConnectionAsync(Host, User, Password));
        var (ok, message) = await monitor.TestConnectionAsync(Host, User, "wrong password");
        Assert.False(ok);
        // The message is the status, a colon and the monitor's own failure text.
        Assert.StartsWith("Auth Failed: Windows authentication failed.", message);
    }
}
