/*
 * Data types passed between the monitors and the view: a metrics snapshot, the outcome of a check
 * based on the MonitorStatus enum, one history point, a website check result, a bindable website
 * entry and a Windows check result. LinuxMetrics is also the metrics shape inside
 * WindowsMonitorResult. The three result classes have init-only properties and are fixed once
 * built. WebsiteMonitor is the only type here that raises change notifications.
 */
namespace WelraLin.Models;

public sealed class LinuxMetrics
{
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
    public double DiskPercent { get; set; }
    public string Uptime { get; set; } = "--";
    public DateTime CheckedAt { get; set; }
}

public sealed class LinuxMonitorResult
{
    public MonitorStatus Status { get; init; }
    public LinuxMetrics? Metrics { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Both conditions must hold, so a Healthy status with null Metrics still counts as a failure.
    /// </summary>
    public bool Success => Status == MonitorStatus.Healthy && Metrics != null;
}

public sealed class MetricPoint
{
    public DateTime CheckedAt { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
    public double DiskPercent { get; set; }
}

public sealed class WebsiteCheckResult
{
    public bool Success { get; init; }
    public string Status { get; init; } = "Offline";
    public string HttpStatus { get; init; } = "--";
    public string SslStatus { get; init; } = "--";
    public long ResponseMs { get; init; }
    public string Message { get; init; } = "";
}

public sealed class WebsiteMonitor : System.ComponentModel.INotifyPropertyChanged
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";

    private string status = "Pending", http = "--", ssl = "--", last = "Never";
    private long ms;
    public string Status { get => status; set => Set(ref status, value); }
    public string HttpStatus { get => http; set => Set(ref http, value); }
    public string SslStatus { get => ssl; set => Set(ref ssl, value); }
    public string LastCheck { get => last; set => Set(ref last, value); }
    public long ResponseMs
    {
        get => ms;
        // ResponseText is derived from ms, so its change is raised only when Set reports that ms
        // really changed.
        set { if (Set(ref ms, value)) Changed(nameof(ResponseText)); }
    }
    /// <summary>
    /// Zero or a negative time shows "--"; 250 shows "250 ms".
    /// </summary>
    public string ResponseText => ms <= 0 ? "--" : $"{ms} ms";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Unlike Device.Set, this returns whether the value changed, so a setter can raise dependent
    /// notifications only on a real change.
    /// </summary>
    private bool Set<T>(ref T f, T v, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v; Changed(n); return true;
    }
    private void Changed(string? n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public sealed class WindowsMonitorResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Holds a free-form label such as "Healthy", "Auth Failed" or "Timeout" as set by
    /// WindowsMonitor, not a MonitorStatus value.
    /// </summary>
    public string Status { get; init; } = "Error";
    public string Message { get; init; } = "";
    public LinuxMetrics? Metrics { get; init; }
    public string ServiceStatus { get; init; } = "--";
}

/// <summary>
/// Outcome kinds for LinuxMonitorResult; only Healthy, together with non-null metrics, makes
/// Success true.
/// </summary>
public enum MonitorStatus
{
    Healthy,
    Offline,
    AuthenticationFailed,
    Timeout,
    ConnectionFailed,
    Error
}
