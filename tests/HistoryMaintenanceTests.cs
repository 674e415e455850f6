/*
 * Seeds raw metric and website-check rows straight into the service's SQLite file, calls
 * Initialise, and then waits for the background maintenance pass. It then reads results back only
 * through DatabaseService queries. They must show that two metric rows in one hour became one
 * averaged hourly point, that a 400-day-old row is gone and that the current row is kept. Check
 * rows must surface as a summary and an incident count while their raw rows are deleted. Execute
 * and Count run parameterised SQL on the test's own connection.
 */
using Microsoft.Data.Sqlite;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class HistoryMaintenanceTests
{
    [Fact]
    public async Task Initialise_RollsOldRowsIntoHoursAndDropsExpiredHours()
    {
        // The rows must be in place before the first Initialise of the process starts the pass,
        // so the two raw tables are made here as the program makes them.
        var db = new DatabaseService();
        // A second connection on the service's DatabasePath lets rows be written without going
        // through the service's insert methods.
        using var c = new SqliteConnection("Data Source=" + db.DatabasePath);
        c.Open();
        Execute(c, "CREATE TABLE IF NOT EXISTS Metrics(Id INTEGER PRIMARY KEY AUTOINCREMENT,DeviceId INTEGER NOT NULL,CheckedAt TEXT NOT NULL,Cpu REAL NOT NULL,Memory REAL NOT NULL,Disk REAL NOT NULL,Uptime TEXT NOT NULL);" +
                   "CREATE TABLE IF NOT EXISTS MonitorChecks(Id INTEGER PRIMARY KEY AUTOINCREMENT,MonitorType TEXT NOT NULL,MonitorId INTEGER NOT NULL,CheckedAt TEXT NOT NULL,Status TEXT NOT NULL,ResponseMs INTEGER NOT NULL DEFAULT 0);");
        // Truncating to the start of the hour puts the +10 and +20 minute metrics and the +1 to +4
        // minute checks in the same hourly bucket, e.g. 14:37 ten days ago becomes 14:00.
        var hour = DateTime.Now.AddDays(-10);
        hour = new DateTime(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, DateTimeKind.Local);
        // One id serves as both device id and monitor id, so every assertion below filters to this
        // test's rows.
        const long id = 700001;
        // With the next row these average to (10+30)/2=20, (20+40)/2=30 and (30+50)/2=40, the
        // tuple asserted for history[0].
        InsertMetric(c, id, hour.AddMinutes(10), 10, 20, 30);
        InsertMetric(c, id, hour.AddMinutes(20), 30, 40, 50);
        // This row is older than the 500-day query window needs, so it can only be missing from
        // the result if maintenance deleted it.
        InsertMetric(c, id, DateTime.Now.AddDays(-400), 90, 90, 90);
        InsertMetric(c, id, DateTime.Now, 5, 5, 5);
        var minute = 1;
        foreach (var (status, ms) in new[] { ("Healthy", 100), ("Down", 0), ("Down", 0), ("Healthy", 300) })
            Execute(c, "INSERT INTO MonitorChecks(MonitorType,MonitorId,CheckedAt,Status,ResponseMs) VALUES('Website',$i,$t,$s,$r)",
                ("$i", id), ("$t", hour.AddMinutes(minute++).ToString("O")), ("$s", status), ("$r", ms));

        // Initialise returns before the pass finishes, so the loop below polls the table.
        db.Initialise();

        // Waits at most 100 × 100 ms, stopping early once no Metrics row older than seven days
        // remains, which is taken as the sign the pass has run.
        for (var i = 0; i < 100 && Count(c, "SELECT COUNT(*) FROM Metrics WHERE CheckedAt < $t", DateTime.Now.AddDays(-7).ToString("O")) > 0; i++)
            await Task.Delay(100);
        // The 500-day lower bound would include the 400-day row if it survived, so a count of 2
        // shows it was dropped.
        var history = db.GetHistorySince(id, DateTime.Now.AddDays(-500));
        Assert.Equal(2, history.Count);
        Assert.Equal(hour, history[0].CheckedAt);
        Assert.Equal((20.0, 30.0, 40.0), (history[0].CpuPercent, history[0].MemoryPercent, history[0].DiskPercent));
        Assert.Equal(5, history[1].CpuPercent);
        // The expected 200.0 is (100+300)/2, the mean of the two Healthy checks only; the zero-ms
        // Down checks do not pull it down to 100.
        Assert.Equal((4, 2, 200.0), db.GetCheckSummary("Website", id, DateTime.Now.AddDays(-30)));
        // The two consecutive Down checks are expected to count as one incident, not two.
        Assert.Equal(1, db.GetIncidentCount("Website", id, DateTime.Now.AddDays(-30)));
        // Count binds the id to its $t parameter, and zero means the raw check rows were removed
        // once summarised.
        Assert.Equal(0, Count(c, "SELECT COUNT(*) FROM MonitorChecks WHERE MonitorId=$t", id));
    }

    private static void InsertMetric(SqliteConnection c, long id, DateTime at, double cpu, double memory, double disk)
        => Execute(c, "INSERT INTO Metrics(DeviceId,CheckedAt,Cpu,Memory,Disk,Uptime) VALUES($d,$t,$c,$m,$k,'up')",
            ("$d", id), ("$t", at.ToString("O")), ("$c", cpu), ("$m", memory), ("$k", disk));

    /// <summary>
    /// Binds each name/value pair with AddWithValue, so callers pass values without building SQL
    /// text.
    /// </summary>
    internal static void Execute(SqliteConnection c, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds one value to $t; COUNT(*) comes back from SQLite as a 64-bit integer, hence the cast
    /// to long.
    /// </summary>
    private static long Count(SqliteConnection c, string sql, object value)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$t", value);
        return (long)cmd.ExecuteScalar()!;
    }
}
