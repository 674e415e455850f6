/*
 * Exercises LinuxSshMonitor against a live SSH host whose address, port and credentials come from
 * WELRALIN_TEST_SSH_* environment variables. One test stores a device with an encrypted password,
 * reads it back, decrypts it, fetches metrics and saves them as a history point. The others cover
 * how failures are reported, whether a service check can be fooled by shell text, and the messages
 * TestConnectionAsync returns. ClosedPort gives a loopback port with nothing listening, and
 * UniversalMonitorTests reuses it.
 */
using System.Net;
using System.Net.Sockets;
using WelraLin.Models;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

/// <summary>
/// Runs against the SSH host that tests/run.sh starts on 127.0.0.1 and names in its environment.
/// </summary>
public class LinuxSshMonitorTests
{
    /// <summary>
    /// The static fields below call this during type initialisation, so a missing variable surfaces
    /// as a TypeInitializationException wrapping this message on first use of the class.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable("WELRALIN_TEST_SSH_" + name)
        ?? throw new InvalidOperationException("Run the tests with tests/run.sh, which starts the test SSH host.");

    private static readonly string Host = Setting("HOST"), User = Setting("USER"), Password = Setting("PASSWORD");
    private static readonly int Port = int.Parse(Setting("PORT"));
    private readonly LinuxSshMonitor monitor = new();

    /// <summary>
    /// Binding port 0 lets the OS pick a free port; stopping the listener straight away leaves that
    /// port with nothing accepting.
    /// </summary>
    internal static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task RefreshOfALinuxDevice_StoresAMetricPoint()
    {
        var db = new DatabaseService();
        db.Initialise();
        // The random eight-character suffix keeps device names distinct across runs that share one
        // database.
        var device = new Device { Name = "ssh " + Guid.NewGuid().ToString("N")[..8], Host = Host, Port = Port, Username = User, EncryptedPassword = CredentialProtector.Protect(Password) };
        device.Id = db.AddDevice(device);
        // Reading the device back makes the metrics call use the persisted host, port, user and
        // encrypted password rather than the in-memory object.
        var stored = db.GetDevices().Single(d => d.Id == device.Id);

        var result = await monitor.GetMetricsAsync(stored.Host, stored.Port, stored.Username, CredentialProtector.Unprotect(stored.EncryptedPassword));
        Assert.True(result.Success, result.Message);
        db.AddMetric(stored.Id, result.Metrics!);

        // A freshly added device has exactly one point after one AddMetric.
        var point = Assert.Single(db.GetHistory(stored.Id));
        Assert.All(new[] { point.CpuPercent, point.MemoryPercent, point.DiskPercent }, v => Assert.InRange(v, 0, 100));
        // Memory and disk must be strictly positive, while CPU may legitimately read 0 on an idle
        // host.
        Assert.True(point.MemoryPercent > 0 && point.DiskPercent > 0);
        Assert.StartsWith("up ", result.Metrics!.Uptime);
    }

    [Fact]
    public async Task GetMetrics_ReportsBadCredentialsAndAClosedPort()
    {
        var denied = await monitor.GetMetricsAsync(Host, Port, User, "wrong password");
        Assert.Equal(MonitorStatus.AuthenticationFailed, denied.Status);
        Assert.Null(denied.Metrics);

        // Nothing listens on this port, so the connection is refused and the result is Offline
        // with a message naming the host.
        var closed = await monitor.GetMetricsAsync(Host, ClosedPort(), User, Password);
        Assert.Equal(MonitorStatus.Offline, closed.Status);
        Assert.Null(closed.Metrics);
        Assert.Contains(Host, closed.Message);
    }

    [Fact]
    public async Task CheckService_IsTrueOnlyForARunningServiceAndRunsNothingElse()
    {
        // A unique marker path means an existing file cannot cause a false failure.
        var marker = Path.Combine("/tmp", "welralin-" + Guid.NewGuid().ToString("N"));
        Assert.True(await monitor.CheckServiceAsync(Host, Port, User, Password, "sshd"));
        Assert.False(await monitor.CheckServiceAsync(Host, Port, User, Password, "welralin-not-running"));
        // If the service name reached a shell unquoted, the touch would create the marker and the
        // echo could fake an active status; both assertions require neither to happen.
        Assert.False(await monitor.CheckServiceAsync(Host, Port, User, Password, $"sshd; touch {marker}; echo active"));
        Assert.False(File.Exists(marker));
        // Bad credentials yield false rather than an exception.
        Assert.False(await monitor.CheckServiceAsync(Host, Port, User, "wrong password", "sshd"));
    }

    [Fact]
    public async Task TestConnection_GivesTheDialogsMessages()
    {
        Assert.Equal((true, "Linux connection successful."), await monitor.TestConnectionAsync(Host, Port, User, Password));
        var (ok, message) = await monitor.TestConnectionAsync(Host, Port, User, "wrong password");
        Assert.False(ok);
        // The failure message is the status name, a colon and a space, then the detail.
        Assert.StartsWith("AuthenticationFailed: ", message);
    }
}
