/*
 * Holds how many days of raw and hourly history to keep, stored as JSON in the user's local
 * application data folder.
 */
using System.IO;
using System.Text.Json;

namespace WelraLin.Services;

public sealed class HistoryRetentionSettings
{
    public int RawDays { get; set; } = 7;
    public int HourlyDays { get; set; } = 365;

    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelraLin", "history-retention.json");

    public static HistoryRetentionSettings Load()
    {
        try
        {
            if (File.Exists(PathName))
            {
                var value = JsonSerializer.Deserialize<HistoryRetentionSettings>(File.ReadAllText(PathName));
                // A stored file is used only if raw days are 1–365, hourly days are 1–3650 and
                // hourly is at least raw. Otherwise both values fall back to the 7 and 365
                // defaults.
                if (value is { RawDays: >= 1 and <= 365, HourlyDays: >= 1 and <= 3650 } && value.HourlyDays >= value.RawDays) return value;
            }
        }
        catch (Exception ex) { AppLogger.Error(ex); }
        return new HistoryRetentionSettings();
    }

    public void Save()
    {
        if (RawDays is < 1 or > 365 || HourlyDays < RawDays || HourlyDays > 3650)
            throw new ArgumentOutOfRangeException(nameof(RawDays),
                "Raw retention must be 1–365 days; hourly retention must be at least as long and no more than 3650 days.");
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // Writing to a temporary file and moving it over the old one replaces the settings in one
        // step instead of rewriting the file in place.
        var temp = PathName + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, PathName, true);
    }
}
