/*
 * Holds one alert raised for a device, with a display name that defaults to "Device".
 */
namespace WelraLin.Models;

public sealed class AlertRecord
{
    public long Id { get; set; }
    public long DeviceId { get; set; }
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    public string DeviceName { get; set; } = "Device";
}
