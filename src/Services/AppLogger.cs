using System.IO;

namespace WelraLin.Services;

/// <summary>
/// Appends errors to a log file in LocalApplicationData/WelraLin. Most callers log from inside a
/// catch block, so a failed write is dropped rather than thrown.
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelraLin", "welralin.log");

    public static void Error(Exception ex)
    {
        try
        {
            // One writer at a time, so entries from the monitor tasks and the UI thread do not
            // interleave.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR {ex}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
