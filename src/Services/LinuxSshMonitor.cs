using System.Globalization;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using WelraLin.Models;

namespace WelraLin.Services;

public sealed class LinuxSshMonitor
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    // Two /proc/stat samples a second apart give the CPU use; the rest is read once. Each line is
    // recognised by how it starts, so their order does not matter when parsing.
    private const string MetricsCommand =
        "head -n 1 /proc/stat; sleep 1; head -n 1 /proc/stat; " +
        "grep -E '^(MemTotal|MemAvailable):' /proc/meminfo; df -P / | tail -n 1; uptime -p";

    public async Task<LinuxMonitorResult> GetMetricsAsync(string host, int port, string user, string password)
    {
        try
        {
            var output = await RunAsync(host, port, user, password, MetricsCommand);
            var metrics = Parse(output);
            if (metrics == null)
            {
                AppLogger.Error(new Exception($"Linux monitor {host}: could not parse metrics: {output}"));
                return new LinuxMonitorResult { Status = MonitorStatus.Error, Message = $"Could not parse the metrics returned by {host}." };
            }
            return new LinuxMonitorResult { Status = MonitorStatus.Healthy, Metrics = metrics, Message = "Linux monitoring connection successful." };
        }
        catch (SshAuthenticationException)
        {
            return new LinuxMonitorResult { Status = MonitorStatus.AuthenticationFailed, Message = $"{host}: SSH authentication failed. Check the username and password." };
        }
        catch (Exception ex) when (ex is OperationCanceledException or SshOperationTimeoutException)
        {
            return new LinuxMonitorResult { Status = MonitorStatus.Timeout, Message = $"SSH connection to {host} timed out." };
        }
        catch (SocketException ex)
        {
            return new LinuxMonitorResult { Status = MonitorStatus.Offline, Message = $"{host}: {ex.Message}" };
        }
        catch (SshConnectionException ex)
        {
            return new LinuxMonitorResult { Status = MonitorStatus.ConnectionFailed, Message = $"SSH connection to {host} failed: {ex.Message}" };
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            return new LinuxMonitorResult { Status = MonitorStatus.Error, Message = $"{host}: {ex.Message}" };
        }
    }

    /// <summary>
    /// True only when systemd answers "active". The name is single-quoted, so no character in it
    /// can change the command; a failed connection counts as not active.
    /// </summary>
    public async Task<bool> CheckServiceAsync(string host, int port, string user, string password, string service)
    {
        try
        {
            var quoted = "'" + service.Replace("'", "'\\''") + "'";
            var output = await RunAsync(host, port, user, password, "systemctl is-active " + quoted);
            return output.Trim() == "active";
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs the full metrics collection, so a successful test also proves the account can read
    /// /proc and run df.
    /// </summary>
    public async Task<(bool Ok, string Message)> TestConnectionAsync(string host, int port, string user, string password)
    {
        var result = await GetMetricsAsync(host, port, user, password);
        return (result.Success, result.Success ? "Linux connection successful." : $"{result.Status}: {result.Message}");
    }

    private static async Task<string> RunAsync(string host, int port, string user, string password, string commandText)
    {
        using var client = new SshClient(new PasswordConnectionInfo(host, port, user, password) { Timeout = Timeout });
        using var cts = new CancellationTokenSource(Timeout);
        await client.ConnectAsync(cts.Token);
        using var command = client.CreateCommand(commandText);
        using var commandCts = new CancellationTokenSource(Timeout);
        await command.ExecuteAsync(commandCts.Token);
        client.Disconnect();
        return command.Result;
    }

    /// <summary>
    /// Returns null when a value is missing or is not a number, so the caller reports the output
    /// as an error.
    /// </summary>
    private static LinuxMetrics? Parse(string output)
    {
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        double[] Fields(string line, int count) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(count)
            .Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        try
        {
            var cpu = lines.Where(l => l.StartsWith("cpu ", StringComparison.Ordinal)).Select(l => Fields(l, 8)).ToList();
            double Memory(string name) => Fields(lines.First(l => l.StartsWith(name + ":", StringComparison.Ordinal)), 1)[0];
            // df -P prints: file system, blocks, used, available, capacity, mounted on.
            var disk = Fields(lines.First(l => l.EndsWith(" /", StringComparison.Ordinal)), 3);
            var uptime = lines.First(l => l.StartsWith("up ", StringComparison.Ordinal));
            // Idle time is idle plus iowait; CPU use is the busy share of the time between samples.
            var total = cpu[1].Sum() - cpu[0].Sum();
            var idle = cpu[1][3] + cpu[1][4] - cpu[0][3] - cpu[0][4];
            var memTotal = Memory("MemTotal");
            return new LinuxMetrics
            {
                CpuPercent = Percent(total - idle, total),
                MemoryPercent = Percent(memTotal - Memory("MemAvailable"), memTotal),
                DiskPercent = Percent(disk[1], disk[1] + disk[2]),
                Uptime = uptime,
                CheckedAt = DateTime.Now
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static double Percent(double part, double whole) => whole > 0 ? Math.Round(Math.Clamp(part / whole * 100, 0, 100), 1) : 0;
}
