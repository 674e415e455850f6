/*
 * Describes one monitored device: its connection settings, and live status and metric fields that
 * raise change notifications so a bound view refreshes when check results are written in. The
 * connection fields (host, ports, user, password, type, service, website) are plain
 * auto-properties and raise no events. Status, the percentages, uptime, last check and the
 * service, port, website and SSL results all go through Set. Set ignores unchanged values and also
 * announces the matching formatted text whenever a percentage changes.
 */
using System.ComponentModel;

namespace WelraLin.Models;

public sealed class Device : INotifyPropertyChanged
{
    public long Id { get; set; }
    public string Name { get; set; } = "Linux Server";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public int TcpPort { get; set; }
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public string DeviceType { get; set; } = "Linux";
    public string ServiceName { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";

    private string _status = "Pending";
    public string Status { get => _status; set => Set(ref _status, value); }

    private double _cpu, _memory, _disk;
    public double CpuPercent { get => _cpu; set => Set(ref _cpu, value); }
    public double MemoryPercent { get => _memory; set => Set(ref _memory, value); }
    public double DiskPercent { get => _disk; set => Set(ref _disk, value); }
    /// <summary>
    /// Computed on every read with one decimal in the current culture, so 42.06 shows as "42.1%"
    /// (or "42,1%" where the decimal mark is a comma); Set announces this property because it has
    /// no setter of its own.
    /// </summary>
    public string CpuText => $"{CpuPercent:0.0}%";
    public string MemoryText => $"{MemoryPercent:0.0}%";
    public string DiskText => $"{DiskPercent:0.0}%";

    private string _uptime = "--"; public string Uptime        { get => _uptime;        set => Set(ref _uptime, value); }
    private string _lastCheck = "Never"; public string LastCheck { get => _lastCheck; set => Set(ref _lastCheck, value); }
    private string _serviceStatus = "--"; public string ServiceStatus { get => _serviceStatus; set => Set(ref _serviceStatus, value); }
    private string _portStatus = "--"; public string PortStatus { get => _portStatus; set => Set(ref _portStatus, value); }
    private string _websiteStatus = "--"; public string WebsiteStatus { get => _websiteStatus; set => Set(ref _websiteStatus, value); }
    private string _sslStatus = "--"; public string SslStatus { get => _sslStatus; set => Set(ref _sslStatus, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so each setter raises its own
    /// change without passing a string literal.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An equal value leaves the field unchanged and raises no event, so writing the same
        // reading again does not trigger a refresh.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // The text properties are derived from the percentages, so a percentage change raises two
        // events, e.g. CpuPercent followed by CpuText.
        if (name == nameof(CpuPercent))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CpuText)));
        if (name == nameof(MemoryPercent))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoryText)));
        if (name == nameof(DiskPercent))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DiskText)));
    }
}
