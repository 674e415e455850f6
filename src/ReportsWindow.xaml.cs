/*
 * Builds a report grid with one row per device and per website monitor, each summarising its
 * checks since the start of the chosen range. Load runs once the window has loaded and again
 * whenever the range box changes, and Row asks the database for each monitor's summary, latest
 * status and incident count.
 */
using System.Windows;
using System.Windows.Controls;
using WelraLin.Services;

namespace WelraLin;

public partial class ReportsWindow : Window
{
    private readonly DatabaseService db = new();

    public ReportsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Load();
    }

    private void Range_Changed(object s, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored, because the Loaded
        // handler does the first load.
        if (IsLoaded) Load();
    }

    private void Load()
    {
        // No selection, or any text other than the two listed choices, falls back to the last 24
        // hours.
        TimeSpan span = (RangeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() switch
        {
            "7 days" => TimeSpan.FromDays(7),
            "30 days" => TimeSpan.FromDays(30),
            _ => TimeSpan.FromHours(24)
        };
        var since = DateTime.Now - span;
        try
        {
            // ToList runs every query here, inside the try, so a database failure reaches the
            // catch instead of the grid.
            ReportGrid.ItemsSource = db.GetDevices().Select(d => Row("Device", d.Id, d.Name, since))
                .Concat(db.GetWebsiteMonitors().Select(w => Row("Website", w.Id, w.Name, since)))
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("The report could not be loaded.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Availability is the share of checks that were Healthy or Warning; "--" stands for no checks
    /// and for no measured response.
    /// </summary>
    private ReportRow Row(string type, long id, string name, DateTime since)
    {
        var (checks, available, averageMs) = db.GetCheckSummary(type, id, since);
        // For example, 6 checks with 3 available gives "50.0%", and an average of 200 gives "200
        // ms".
        return new ReportRow(type, name, db.GetLatestCheckStatus(type, id), checks,
            checks == 0 ? "--" : $"{100.0 * available / checks:0.0}%",
            averageMs <= 0 ? "--" : $"{averageMs:0} ms",
            db.GetIncidentCount(type, id, since));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record ReportRow(string Type, string Name, string LatestStatus, int Checks, string Availability, string AverageResponse, int Incidents);
}
