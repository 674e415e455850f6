/*
 * Tests DatabaseService against the database file at its DatabasePath, which keeps rows between
 * tests, so each test tells its own rows apart by random names or ids. Each test gets a new
 * instance that runs Initialise, and Execute opens a separate SQLite connection to write hourly
 * rows and other data straight into the tables. The tests cover devices, website monitors, raw and
 * hourly history, check summaries and alerts, including the numbers the report window shows.
 */
using Microsoft.Data.Sqlite;
using WelraLin.Models;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class DatabaseServiceTests
{
    private readonly DatabaseService db = new();

    public DatabaseServiceTests() => db.Initialise();

    /// <summary>
    /// Every field gets a distinct non-default value, so reading it back proves each column is
    /// stored, and the host follows the name so hosts differ too.
    /// </summary>
    internal static Device NewDevice(string name) => new()
    {
        Name = name, Host = name + ".test", Port = 2222, Username = "admin", EncryptedPassword = CredentialProtector.Protect("secret"),
        DeviceType = "Windows", ServiceName = "Spooler", TcpPort = 443
    };

    /// <summary>
    /// Eight hex characters of a new GUID, used as a name prefix that no other test's rows share.
    /// </summary>
    private static string Unique() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Ids come from 1,000,000 up to int.MaxValue minus one, for checks, metrics and alerts written
    /// under an id that has no device row.
    /// </summary>
    private static long UniqueId() => Random.Shared.Next(1_000_000, int.MaxValue);

    private void Execute(string sql, params (string, object)[] parameters)
    {
        using var c = new SqliteConnection("Data Source=" + db.DatabasePath);
        c.Open();
        HistoryMaintenanceTests.Execute(c, sql, parameters);
    }

    [Fact]
    public void Devices_AreAddedListedByNameAndUpdated()
    {
        var prefix = Unique();
        // The "-b" device is added first, so the expected order of first then second shows that
        // the listing sorts by name rather than by insertion.
        var second = NewDevice(prefix + "-b");
        var first = NewDevice(prefix + "-a");
        second.Id = db.AddDevice(second);
        first.Id = db.AddDevice(first);

        var listed = db.GetDevices().Where(d => d.Name.StartsWith(prefix)).ToList();
        Assert.Equal(new[] { first.Id, second.Id }, listed.Select(d => d.Id));
        var read = listed[0];
        // WebsiteUrl was never set, and it reads back as an empty string.
        Assert.Equal((first.Name, first.Host, 2222, "admin", "Windows", "Spooler", 443, ""),
            (read.Name, read.Host, read.Port, read.Username, read.DeviceType, read.ServiceName, read.TcpPort, read.WebsiteUrl));
        Assert.Equal("secret", CredentialProtector.Unprotect(read.EncryptedPassword));

        read.Host = "changed.test";
        read.DeviceType = "Linux";
        read.TcpPort = 0;
        db.UpdateDevice(read);
        var updated = db.GetDevices().Single(d => d.Id == first.Id);
        Assert.Equal(("changed.test", "Linux", 0), (updated.Host, updated.DeviceType, updated.TcpPort));
        // Text that Protect did not make must throw rather than come back unchanged.
        Assert.ThrowsAny<Exception>(() => CredentialProtector.Unprotect("not a protected password"));
    }

    [Fact]
    public void AddDevicesBatch_WritesTheNewIdsBack()
    {
        var batch = new[] { NewDevice(Unique()), NewDevice(Unique()) };
        db.AddDevicesBatch(batch);
        var stored = db.GetDevices();
        Assert.All(batch, d => Assert.Equal(d.Name, stored.Single(s => s.Id == d.Id).Name));
    }

    [Fact]
    public void DeleteDevice_RemovesOnlyThatDevicesRows()
    {
        var gone = NewDevice(Unique());
        var kept = NewDevice(Unique());
        gone.Id = db.AddDevice(gone);
        kept.Id = db.AddDevice(kept);
        // Each device gets a raw metric, an alert, a Device check, a Website check under the same
        // id, and an hourly metric and hourly check row two hours back.
        foreach (var id in new[] { gone.Id, kept.Id })
        {
            db.AddMetric(id, new LinuxMetrics { CpuPercent = 1, CheckedAt = DateTime.Now });
            db.AddAlert(id, "Offline", "down");
            db.AddMonitorCheck("Device", id, "Healthy");
            db.AddMonitorCheck("Website", id, "Healthy");
            // The hour key is the local time cut to the whole hour, in the text form the hourly
            // tables hold.
            var hour = DateTime.Now.AddHours(-2).ToString("yyyy-MM-ddTHH:00:00");
            Execute("INSERT INTO MetricHours VALUES($d,$h,1,10,10,10,10)", ("$d", id), ("$h", hour));
            Execute("INSERT INTO CheckHours VALUES('Device',$d,$h,1,1,0,0,0)", ("$d", id), ("$h", hour));
        }

        db.DeleteDevice(gone.Id);

        var since = DateTime.Now.AddDays(-1);
        Assert.DoesNotContain(db.GetDevices(), d => d.Id == gone.Id);
        Assert.Empty(db.GetHistorySince(gone.Id, since));
        Assert.DoesNotContain(db.GetAlerts(), a => a.DeviceId == gone.Id);
        Assert.Equal(0, db.GetCheckSummary("Device", gone.Id, since).Checks);
        // The Website check shares the id but not the type, so deleting the device leaves it in
        // place.
        Assert.Equal(1, db.GetCheckSummary("Website", gone.Id, since).Checks);
        // Two points remain for the kept device: the raw metric and the hourly row. Likewise its
        // two Device checks are the raw check plus the hourly row, which counts one.
        Assert.Equal(2, db.GetHistorySince(kept.Id, since).Count);
        Assert.Contains(db.GetAlerts(), a => a.DeviceId == kept.Id);
        Assert.Equal(2, db.GetCheckSummary("Device", kept.Id, since).Checks);
    }

    [Fact]
    public void Initialise_MovesAPerDeviceWebsiteUrlIntoWebsiteMonitorsOnce()
    {
        var device = NewDevice(Unique());
        device.Id = db.AddDevice(device);
        var url = $"https://{device.Name}.test/";
        Execute("UPDATE Devices SET WebsiteUrl=$u WHERE Id=$i", ("$u", url), ("$i", device.Id));

        // Running twice must move the URL only once, because the second run finds the device's URL
        // already blank.
        db.Initialise();
        db.Initialise();

        // Assert.Single fails if the second Initialise added another monitor for the same URL.
        var moved = Assert.Single(db.GetWebsiteMonitors(), w => w.Url == url);
        Assert.Equal(device.Name + " Website", moved.Name);
        Assert.Equal("", db.GetDevices().Single(d => d.Id == device.Id).WebsiteUrl);
    }

    [Fact]
    public void WebsiteMonitors_AreAddedListedAndDeleted()
    {
        var monitor = new WebsiteMonitor { Name = Unique(), Url = "https://example.test/" };
        monitor.Id = db.AddWebsiteMonitor(monitor);
        Assert.Equal(monitor.Url, db.GetWebsiteMonitors().Single(w => w.Id == monitor.Id).Url);

        db.DeleteWebsiteMonitor(monitor.Id);
        Assert.DoesNotContain(db.GetWebsiteMonitors(), w => w.Id == monitor.Id);
    }

    [Fact]
    public void History_GivesTheNewest60OldestFirstAndMergesHourlyRows()
    {
        var id = UniqueId();
        var start = DateTime.Now.AddMinutes(-70);
        // CPU runs from 0 to 60, one minute apart, all within the last 70 minutes.
        for (var i = 0; i < 61; i++)
            db.AddMetric(id, new LinuxMetrics { CpuPercent = i, MemoryPercent = 50, DiskPercent = 60, CheckedAt = start.AddMinutes(i) });

        var recent = db.GetHistory(id);
        Assert.Equal(60, recent.Count);
        // The oldest point, CPU 0, falls outside the newest 60, which leaves 1 to 60 with the
        // oldest first.
        Assert.Equal(Enumerable.Range(1, 60).Select(i => (double)i), recent.Select(p => p.CpuPercent));

        var hour = DateTime.Now.AddHours(-3);
        // The hourly row holds a count of 4 and sums of 100, 200 and 300, which come back as the
        // averages 25, 50 and 75 below.
        Execute("INSERT INTO MetricHours VALUES($d,$h,4,100,200,300,50)", ("$d", id), ("$h", hour.ToString("yyyy-MM-ddTHH:00:00")));
        var merged = db.GetHistorySince(id, DateTime.Now.AddHours(-4));
        // That makes 61 raw points plus the one hourly point, and the hourly one is three hours
        // old, so it comes first.
        Assert.Equal(62, merged.Count);
        Assert.Equal((25.0, 50.0, 75.0), (merged[0].CpuPercent, merged[0].MemoryPercent, merged[0].DiskPercent));
        Assert.Equal(60, merged[^1].CpuPercent);
    }

    [Fact]
    public void CheckSummary_IncidentsAndLatestStatus_FollowTheReportRules()
    {
        long site = UniqueId(), failedFirst = UniqueId(), none = UniqueId();
        // Of the six website checks, the three Healthy or Warning ones count as available. Only
        // the two with a response time count toward the average: (100 + 300) / 2 = 200.
        foreach (var (status, ms) in new[] { ("Healthy", 100L), ("Warning", 300L), ("Down", 0L), ("Offline", 0L), ("Healthy", 0L), ("Error", 0L) })
            db.AddMonitorCheck("Website", site, status, ms);
        db.AddMonitorCheck("Website", failedFirst, "Down");
        var since = DateTime.Now.AddHours(-1);

        Assert.Equal((6, 3, 200.0), db.GetCheckSummary("Website", site, since));
        // There are two incidents: Down then Offline form one run of failures, and Error after a
        // Healthy check starts a second.
        Assert.Equal(2, db.GetIncidentCount("Website", site, since));
        // A failure with no earlier check still counts as one incident.
        Assert.Equal(1, db.GetIncidentCount("Website", failedFirst, since));
        Assert.Equal("Error", db.GetLatestCheckStatus("Website", site));
        // A monitor with no checks gives "--" and an all-zero summary, which ReportsWindow shows
        // as "--".
        Assert.Equal("--", db.GetLatestCheckStatus("Website", none));
        Assert.Equal((0, 0, 0.0), db.GetCheckSummary("Website", none, since));
    }

    [Fact]
    public void Alerts_AreListedWithTheirDeviceAndCleared()
    {
        var device = NewDevice(Unique());
        device.Id = db.AddDevice(device);
        db.AddAlert(device.Id, "Offline", "first");
        // An alert whose id has no device row falls back to the name "Device".
        db.AddAlert(UniqueId(), "Recovery", "no device left");

        var alerts = db.GetAlerts();
        Assert.Equal(device.Name, alerts.Single(a => a.Message == "first").DeviceName);
        Assert.Equal("Device", alerts.Single(a => a.Message == "no device left").DeviceName);
        var last = alerts.Single(a => a.Message == "no device left");
        // The alert added last is the one GetRecentAlerts(1) returns, as the date, type and
        // message joined by bullets.
        Assert.Equal($"{last.CreatedAt:dd MMM HH:mm}  •  Recovery  •  no device left", db.GetRecentAlerts(1)[0]);

        // ClearAlerts removes every alert in the file, not only the ones this test added.
        db.ClearAlerts();
        Assert.Empty(db.GetAlerts());
    }
}
