/*
 * Runs the main dashboard window of a device and website monitor. It loads saved devices and
 * websites from the database service into bound collections. A 30-second dispatcher timer and a
 * manual Run Check button both drive RefreshAllAsync, which checks monitors at most five at a
 * time. Each check updates the bound object, records the result and feeds ConfirmTransition, which
 * needs repeated failing or healthy results before tray notices, alert rows and emails go out.
 * UpdateSummary then rebuilds the dashboard cards from the current statuses. Closing or minimising
 * hides the window to the tray, and only ExitApplication really closes it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelraLin.Models;
using WelraLin.Services;

namespace WelraLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fires every 30 seconds once MainWindow_Loaded starts it; each tick calls RefreshAllAsync,
    /// which returns at once while a pass is still running, so slow checks never overlap.
    /// </summary>
    private readonly DispatcherTimer timer;
    private readonly DatabaseService db = new();
    private readonly LinuxSshMonitor linux = new();
    private readonly WindowsMonitor windows = new();
    private readonly UniversalMonitor universal = new();
    /// <summary>
    /// Metric points for the device selected in the devices grid, drawn by DrawCharts; not readonly
    /// because LoadHistory replaces the whole list.
    /// </summary>
    private List<MetricPoint> history = new();
    private readonly TrayService tray = new();
    /// <summary>
    /// Last status written by a refresh for each device Id; RefreshDeviceAsync reads it as the
    /// previous status before it overwrites device.Status with "Checking".
    /// </summary>
    private readonly Dictionary<long, string> deviceStates = new();
    /// <summary>
    /// Same role as deviceStates, keyed by website monitor Id.
    /// </summary>
    private readonly Dictionary<long, string> websiteStates = new();
    /// <summary>
    /// Per-device debounce state consumed by ConfirmTransition; entries are created on the first
    /// check after the window opens, so every session starts from a fresh state.
    /// </summary>
    private readonly Dictionary<long, AlertConfirmation> deviceAlertConfirmations = new();
    private readonly Dictionary<long, AlertConfirmation> websiteAlertConfirmations = new();
    /// <summary>
    /// For each device Id, the metric names ("CPU", "Memory", "Disk") currently inside the warning
    /// band kept by ResourceIsWarning.
    /// </summary>
    private readonly Dictionary<long, HashSet<string>> resourceWarnings = new();
    /// <summary>
    /// True while RefreshAllAsync runs; it stops a timer tick and the Run Check button from
    /// starting a second pass at the same time.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set only by ExitApplication; while false, MainWindow_Closing cancels every close and hides
    /// the window instead.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Bound through DataContext, so adding, replacing or removing items updates the grids with no
    /// further code.
    /// </summary>
    public ObservableCollection<Device> Devices { get; } = new();
    public ObservableCollection<WebsiteMonitor> Websites { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        // Initialise runs before GetDevices and GetWebsiteMonitors so that both reads see a
        // prepared database.
        db.Initialise();
        foreach (var d in db.GetDevices()) Devices.Add(d);
        foreach (var w in db.GetWebsiteMonitors()) Websites.Add(w);
        // The timer is created here but started only in MainWindow_Loaded, so no check can run
        // before the window's named elements exist.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += async (_, _) => await RefreshAllAsync();
        Loaded += MainWindow_Loaded;
        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;
        // Dispatcher.Invoke runs the restore and exit handlers on the window's UI thread,
        // whichever thread raises the tray events.
        tray.OpenRequested += (_, _) => Dispatcher.Invoke(RestoreFromTray);
        tray.ExitRequested += (_, _) => Dispatcher.Invoke(ExitApplication);
    }

    /// <summary>
    /// Sizes the window, fills the summary and licence text, and selects the first device so that
    /// its history charts load, then starts the timer and runs the first full refresh.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureWindowFitsScreen();
        UpdateSummary();
        UpdateLicenseDisplay();
        if (Devices.Count > 0)
            DevicesGrid.SelectedIndex = 0;
        timer.Start();
        // Yielding at ApplicationIdle lets layout and first paint finish before network checks
        // start; a timer tick arriving meanwhile is absorbed by the refreshing guard.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await RefreshAllAsync();
    }

    /// <summary>
    /// Sizes the window to 90% of the work area's width and 84% of its height, at least 900×650 and
    /// at most 1600×900, then centres it. For a 1920×1040 work area, width max(900, 1728) is capped
    /// at 1600, height is max(650, 873.6) = 873.6, MinWidth is min(1120, max(900, 1900)) = 1120,
    /// MinHeight is 700, and Left = 0 + (1920 − 1600) / 2 = 160. Any failure is only logged,
    /// leaving the XAML size in place.
    /// </summary>
    private void EnsureWindowFitsScreen()
    {
        try
        {
            var area = SystemParameters.WorkArea;
            var desiredWidth = Math.Max(900, area.Width * .90);
            var desiredHeight = Math.Max(650, area.Height * .84);
            Width = Math.Min(1600, desiredWidth);
            Height = Math.Min(900, desiredHeight);
            MinWidth = Math.Min(1120, Math.Max(900, area.Width - 20));
            MinHeight = Math.Min(700, Math.Max(650, area.Height - 20));
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
        }
    }

    private void DashboardNav_Click(object sender, RoutedEventArgs e) => ShowPage("Dashboard");

    /// <summary>
    /// The grid gets focus after its page becomes visible, so keyboard navigation starts in the
    /// device list.
    /// </summary>
    private void DevicesNav_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("Devices");
        DevicesGrid.Focus();
    }

    private void WebsitesNav_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("Websites");
        WebsitesGrid.Focus();
    }

    /// <summary>
    /// Shows exactly one of the three pages by name and gives its nav button the blue highlight
    /// brush; any other string collapses all three pages and clears every highlight while still
    /// setting the title.
    /// </summary>
    private void ShowPage(string page)
    {
        DashboardPage.Visibility = page == "Dashboard" ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = page == "Devices" ? Visibility.Visible : Visibility.Collapsed;
        WebsitesPage.Visibility = page == "Websites" ? Visibility.Visible : Visibility.Collapsed;
        PageTitleText.Text = page;
        DashboardNavButton.Background = page == "Dashboard" ? new SolidColorBrush(Color.FromRgb(17, 110, 196)) : Brushes.Transparent;
        DevicesNavButton.Background = page == "Devices" ? new SolidColorBrush(Color.FromRgb(17, 110, 196)) : Brushes.Transparent;
        WebsitesNavButton.Background = page == "Websites" ? new SolidColorBrush(Color.FromRgb(17, 110, 196)) : Brushes.Transparent;
    }

    /// <summary>
    /// Checks the licence device limit before the dialog opens. When the limit is reached the user
    /// may open the licence window, and the licence text is refreshed whether or not they do.
    /// </summary>
    private async void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!LicenseService.CanAddDevice(Devices.Count, out var limitMessage))
            {
                var upgrade = MessageBox.Show(limitMessage + "\n\nOpen Licence & Activation now?", "WelraLin Device Limit", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (upgrade == MessageBoxResult.Yes)
                {
                    var licence = new LicenseWindow { Owner = this };
                    licence.ShowDialog();
                }
                UpdateLicenseDisplay();
                return;
            }

            var window = new AddDeviceWindow(null) { Owner = this };
            if (window.ShowDialog() == true && window.CreatedDevice is { } device)
            {
                // The Id returned by the database is stored on the device before it joins the
                // collection, because the state, alert and history lookups are all keyed by Id.
                device.Id = db.AddDevice(device);
                Devices.Add(device);
                DevicesGrid.SelectedItem = device;
                // An immediate check gives the new device a real status instead of waiting up to
                // 30 seconds for the next tick; the summary is rebuilt after that check completes.
                await RefreshDeviceAsync(device);
                UpdateSummary();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("The device could not be added.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void AddWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same flow as AddDevice_Click without a licence check: store the monitor, take its
            // Id, add it to the collection, check it once, then rebuild the summary.
            var window = new AddWebsiteWindow { Owner = this };
            if (window.ShowDialog() == true && window.CreatedMonitor is { } monitor)
            {
                monitor.Id = db.AddWebsiteMonitor(monitor);
                Websites.Add(monitor);
                await RefreshWebsiteAsync(monitor);
                UpdateSummary();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("The website monitor could not be added.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Manual refresh: refuses to start while a pass is running, then disables the button and shows
    /// a busy label.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (refreshing)
        {
            StatusText.Text = "A monitoring check is already running.";
            return;
        }

        RunCheckButton.IsEnabled = false;
        RunCheckButtonText.Text = "Checking...";
        RunCheckIcon.Text = "\uE895";
        StatusText.Text = "Manual check started — forcing all monitors to refresh now...";
        // Yielding at Render priority lets the busy label paint before RefreshAllAsync starts
        // awaiting checks.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            await RefreshAllAsync();
            var completed = DateTime.Now;
            StatusText.Text = $"Manual check completed at {completed:HH:mm:ss}";
            RunCheckButtonText.Text = $"Completed {completed:HH:mm}";
            RunCheckIcon.Text = "\uE73E";
            // Keeps the completed label visible for 2.5 seconds; the finally block restores the
            // idle label and re-enables the button whether or not anything threw.
            await Task.Delay(2500);
        }
        finally
        {
            RunCheckButtonText.Text = "Run Check";
            RunCheckIcon.Text = "\uE72C";
            RunCheckButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the button's own context menu on a normal click, anchored below the button; a button
    /// without a context menu does nothing.
    /// </summary>
    private void MoreDeviceActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void CsvHelp_Click(object sender, RoutedEventArgs e)
    {
        new DeviceCsvHelpWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Saves the template text from DeviceCsvService to a file the user chooses; cancelling the
    /// dialog writes nothing.
    /// </summary>
    private void TemplateDevices_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save device CSV template",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "welralin-devices-template.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The true argument to UTF8Encoding writes a UTF-8 byte-order mark at the start of the
            // file.
            File.WriteAllText(dialog.FileName, DeviceCsvService.Template, new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("Could not save the template: " + ex.Message, "WelraLin");
        }
    }

    /// <summary>
    /// Exports the current devices through DeviceCsvService.Export; the message reports the
    /// collection count and says passwords must be filled in before reimporting.
    /// </summary>
    private void ExportDevices_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export devices (passwords excluded)",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "welralin-devices.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, DeviceCsvService.Export(Devices), new UTF8Encoding(true));
            MessageBox.Show($"Exported {Devices.Count} devices. Passwords were excluded for security.\n\nTo reimport, fill in the Password column.",
                "WelraLin", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("Export failed: " + ex.Message, "WelraLin");
        }
    }

    /// <summary>
    /// Import is all-or-nothing. Declining the guide or file dialog, any validation error, an empty
    /// result, exceeding the licence limit or declining the final prompt each return before
    /// anything is written. Only when every check passes are the devices saved in one batch and
    /// added to the collection.
    /// </summary>
    private void ImportDevices_Click(object sender, RoutedEventArgs e)
    {
        var guide = MessageBox.Show(
            "Before importing, prepare a .csv file with these exact column names:\n\n" +
            DeviceCsvService.Header + "\n\n" +
            "Required: Name, Type, Host, Port, Username and Password.\n" +
            "Type: Linux or Windows. Port: 1–65535 (usually Linux 22, Windows 5985).\n" +
            "Optional: ServiceName and TcpPort (leave blank if unused).\n\n" +
            "Use Template to save an example file or CSV Help for detailed instructions.\n" +
            "Save as CSV UTF-8 (comma delimited). Do not upload an Excel .xlsx file.\n\n" +
            "Passwords are plain text in CSV; keep the file secure and delete it after import.\n\nContinue to select a CSV file?",
            "WelraLin — CSV import format", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (guide != MessageBoxResult.Yes) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import devices from CSV",
            Filter = "CSV files (*.csv)|*.csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The parser receives the file path together with the existing devices and returns the
            // devices to add plus a list of error strings.
            var (imported, errors) = DeviceCsvService.Parse(dialog.FileName, Devices);
            if (errors.Count > 0)
            {
                // Only the first 15 errors are listed; with 20 errors the message ends with
                // "...and 5 more."
                MessageBox.Show(
                    "Import cancelled. Correct the following issues and try again:\n\n" +
                    string.Join("\n", errors.Take(15)) + (errors.Count > 15 ? $"\n...and {errors.Count - 15} more." : ""),
                    "CSV validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (imported.Count == 0)
            {
                MessageBox.Show("No new devices found in this CSV.", "WelraLin");
                return;
            }

            var limit = LicenseService.Current.DeviceLimit;
            // The whole batch is tested against the limit: with 8 devices, 5 imported and a limit
            // of 10, 8 + 5 = 13 > 10, so nothing is imported.
            if (Devices.Count + imported.Count > limit)
            {
                MessageBox.Show(
                    $"Import cancelled: {Devices.Count} existing + {imported.Count} new devices exceeds your licence limit of {limit}.",
                    "Device limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var confirmation = MessageBox.Show(
                $"Import {imported.Count} devices?\n\nCSV passwords are plain text. WelraLin will encrypt them in its database. Securely delete the original CSV when finished.",
                "Confirm device import", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.Yes) return;

            // Imported devices are not checked here; they keep whatever status they carry until
            // the next refresh pass.
            db.AddDevicesBatch(imported);
            foreach (var d in imported) Devices.Add(d);
            UpdateSummary();
            UpdateLicenseDisplay();
            MessageBox.Show($"Imported {imported.Count} devices successfully. Monitoring will begin on the next refresh.",
                "WelraLin", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("Import failed: " + ex.Message, "WelraLin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Pre-fills the device dialog with a copy of the selected device, including its stored
    /// encrypted password, named with " Copy" appended. The licence limit is checked before the
    /// dialog opens.
    /// </summary>
    private async void DuplicateDevice_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Device source)
        {
            System.Windows.MessageBox.Show("Select a device to duplicate.", "WelraLin");
            return;
        }
        if (!LicenseService.CanAddDevice(Devices.Count, out var limitMessage))
        {
            System.Windows.MessageBox.Show(limitMessage, "Device limit");
            return;
        }

        var window = new AddDeviceWindow(new Device
        {
            Name = source.Name + " Copy",
            Host = source.Host,
            Port = source.Port,
            Username = source.Username,
            EncryptedPassword = source.EncryptedPassword,
            DeviceType = source.DeviceType,
            ServiceName = source.ServiceName,
            TcpPort = source.TcpPort
        }) { Owner = this };

        if (window.ShowDialog() != true || window.CreatedDevice is not { } duplicate) return;

        try
        {
            // Id is reset to 0 before saving, so the copy is stored as a new row and gets its own
            // Id from AddDevice.
            duplicate.Id = 0;
            duplicate.Id = db.AddDevice(duplicate);
            Devices.Add(duplicate);
            DevicesGrid.SelectedItem = duplicate;
            UpdateSummary();
            UpdateLicenseDisplay();
            await RefreshDeviceAsync(duplicate);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("Could not duplicate device: " + ex.Message, "WelraLin");
        }
    }

    private void Reports_Click(object sender, RoutedEventArgs e)
    {
        new ReportsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Edits in place: after saving, the updated object replaces the original at the same index so
    /// the grid row changes without moving, and it is then reselected and rechecked.
    /// </summary>
    private async void EditDevice_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Device device)
        {
            System.Windows.MessageBox.Show("Select a device first.", "WelraLin");
            return;
        }

        var window = new AddDeviceWindow(device) { Owner = this };
        if (window.ShowDialog() == true && window.CreatedDevice is { } updated)
        {
            db.UpdateDevice(updated);
            var index = Devices.IndexOf(device);
            Devices[index] = updated;
            DevicesGrid.SelectedItem = updated;
            await RefreshDeviceAsync(updated);
            UpdateSummary();
        }
    }

    /// <summary>
    /// Opens the history dialog for the selected device; with no selection the user is asked to
    /// select one first.
    /// </summary>
    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Device device)
        {
            System.Windows.MessageBox.Show("Select a device first.", "WelraLin");
            return;
        }
        var window = new HistoryWindow(device) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Prefills the setup window's host box only when the selected device's type is Windows,
    /// compared without regard to case.
    /// </summary>
    private void WindowsSetup_Click(object sender, RoutedEventArgs e)
    {
        var window = new WindowsSetupWindow { Owner = this };
        if (DevicesGrid.SelectedItem is Device selected && selected.DeviceType.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            window.HostBox.Text = selected.Host;
        window.ShowDialog();
    }

    /// <summary>
    /// The summary is rebuilt after the alerts dialog closes, which also rereads the recent-alerts
    /// card from the database.
    /// </summary>
    private void Alerts_Click(object sender, RoutedEventArgs e)
    {
        var window = new AlertsWindow { Owner = this };
        window.ShowDialog();
        UpdateSummary();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Like the licence dialog, the settings dialog is followed by a refresh of the licence
        // text.
        var window = new SettingsWindow { Owner = this };
        window.ShowDialog();
        UpdateLicenseDisplay();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseWindow { Owner = this };
        window.ShowDialog();
        UpdateLicenseDisplay();
    }

    /// <summary>
    /// Shows the licence display name and a used/limit device count, such as "3/5 devices"; the
    /// null check skips the update when the text block does not exist yet.
    /// </summary>
    private void UpdateLicenseDisplay()
    {
        var info = LicenseService.Current;
        if (LicenseStatusText is not null)
            LicenseStatusText.Text = $"{info.DisplayName}  •  {Devices.Count}/{info.DeviceLimit} devices";
    }

    /// <summary>
    /// Minimising hides the window entirely and posts a tray notice; RestoreFromTray brings it back
    /// while the timer keeps running.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            tray.Notify("WelraLin", "Monitoring continues in the system tray.", false);
        }
    }

    /// <summary>
    /// Unless ExitApplication has set allowClose, the close is cancelled and the window is hidden
    /// and minimised, so monitoring carries on.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        Hide();
        WindowState = WindowState.Minimized;
        tray.Notify("WelraLin", "WelraLin is still monitoring in the background. Use the tray icon to exit.", false);
    }

    /// <summary>
    /// Lets code outside this class bring the window back through the same path as the tray's open
    /// command.
    /// </summary>
    internal void RestoreFromSecondLaunch()
    {
        RestoreFromTray();
    }

    /// <summary>
    /// Shows and activates the window; switching Topmost on and straight off again raises it above
    /// other windows without leaving it pinned there.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// allowClose must be set before Close, otherwise MainWindow_Closing would cancel it; the timer
    /// stops and the tray is disposed before the application shuts down.
    /// </summary>
    private void ExitApplication()
    {
        allowClose = true;
        timer.Stop();
        tray.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Healthy and Online count as healthy in any letter case; every other status is judged by
    /// IsUnhealthyStatus.
    /// </summary>
    private static bool IsHealthyStatus(string status) =>
        status.Equals("Healthy", StringComparison.OrdinalIgnoreCase) ||
        status.Equals("Online", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any non-blank status other than Pending, Checking, Healthy or Online counts as unhealthy, so
    /// Warning, Offline, Error and unknown strings all add to the failure count. Blank, Pending and
    /// Checking are neither healthy nor unhealthy.
    /// </summary>
    private static bool IsUnhealthyStatus(string status) =>
        !string.IsNullOrWhiteSpace(status) &&
        status is not ("Pending" or "Checking") &&
        !IsHealthyStatus(status);

    /// <summary>
    /// Debounce state for one monitor's alerts; ConfirmTransition changes it in place on every
    /// check.
    /// </summary>
    private sealed class AlertConfirmation
    {
        // Every new UI session starts from a safe Healthy baseline. This
        // prevents stale historical rows from suppressing a real outage.
        public string Confirmed = "Healthy";
        /// <summary>
        /// The side currently being counted, "Healthy" or "Unhealthy", or empty when no change is
        /// pending.
        /// </summary>
        public string Candidate = "";
        /// <summary>
        /// Number of consecutive checks seen on the Candidate side.
        /// </summary>
        public int Count;
        /// <summary>
        /// False until the first healthy or unhealthy status of this session has been seen.
        /// </summary>
        public bool HasSample;
        /// <summary>
        /// True from a confirmed failure until its confirmed recovery; only an open alert can
        /// produce a recovery notice.
        /// </summary>
        public bool AlertOpen;
    }

    /// <summary>
    /// Returns true only when a change is confirmed; recovered is set when an open alert clears,
    /// and previous receives the confirmed status from before this call. From a fresh state,
    /// Offline twice gives counts 1 and 2 and returns false; a third Offline sets Confirmed to
    /// "Offline", opens the alert and returns true. Healthy once then counts 1; a second Healthy
    /// restores "Healthy", sets recovered and returns true.
    /// </summary>
    private static bool ConfirmTransition(
        AlertConfirmation state,
        string current,
        out bool recovered,
        out string previous)
    {
        recovered = false;
        previous = state.Confirmed;
        // Pending, Checking and blank statuses leave the state untouched, so a "Checking" result
        // neither breaks nor extends a streak.
        if (!IsUnhealthyStatus(current) && !IsHealthyStatus(current)) return false;
        // A healthy first sample only fixes the baseline; an unhealthy first sample falls through
        // and starts the failure count at 1 against the default Healthy baseline.
        if (!state.HasSample)
        {
            state.HasSample = true;
            if (IsHealthyStatus(current))
            {
                state.Confirmed = "Healthy";
                return false;
            }
        }

        var isHealthy = IsHealthyStatus(current);
        var confirmedHealthy = IsHealthyStatus(state.Confirmed);
        // A result on the same side as the confirmed status cancels any pending change, so
        // Offline, Offline, Healthy starts the count again from zero. Only the side is compared:
        // after a confirmed Offline, a move to Error raises nothing new and Confirmed stays
        // "Offline".
        if (isHealthy == confirmedHealthy)
        {
            state.Candidate = "";
            state.Count = 0;
            return false;
        }

        var candidate = isHealthy ? "Healthy" : "Unhealthy";
        // A new side starts counting at 1; the same side again adds one.
        state.Count = state.Candidate == candidate ? state.Count + 1 : 1;
        state.Candidate = candidate;
        // Three consecutive unhealthy checks are required. Recovery needs two
        // consecutive healthy checks, preventing a noisy lab from alternating
        // alerts while still clearing a genuinely recovered alert quickly.
        if (state.Count < (isHealthy ? 2 : 3)) return false;

        state.Count = 0;
        state.Candidate = "";
        // A confirmed failure stores the actual status text, so a later recovery message can name
        // what the monitor recovered from.
        state.Confirmed = isHealthy ? "Healthy" : current;
        if (isHealthy)
        {
            if (!state.AlertOpen) return false;
            state.AlertOpen = false;
            recovered = true;
        }
        else
        {
            state.AlertOpen = true;
        }
        return true;
    }

    /// <summary>
    /// Finds or creates this device's debounce state and, on a confirmed transition, writes an
    /// alert row, shows a tray notice and starts an email. Warning counts as a failure here, so
    /// three Warning checks in a row also raise an alert.
    /// </summary>
    private void ProcessDeviceAlert(Device device, string previous)
    {
        if (!deviceAlertConfirmations.TryGetValue(device.Id, out var state))
            deviceAlertConfirmations[device.Id] = state = new();
        var current = device.Status;
        if (!ConfirmTransition(state, current, out var recovered, out var confirmedPrevious)) return;

        if (recovered)
        {
            db.AddAlert(device.Id, "Recovery", $"{device.Name} recovered from {confirmedPrevious}.");
            tray.Notify($"{device.Name} recovered", "Status is Healthy.", false);
            // The send is not awaited, so a slow mail server does not hold up the refresh;
            // SendEmailAlertSafeAsync logs its own failures.
            _ = SendEmailAlertSafeAsync($"WelraLin Recovery — {device.Name}", $"{device.Name} recovered.\r\nCurrent status: Healthy", true);
        }
        else
        {
            db.AddAlert(device.Id, current, $"{device.Name} confirmed {current} after 3 failed checks.");
            tray.Notify($"{device.Name}: {current}", "Confirmed after 3 consecutive failed checks.", true);
            _ = SendEmailAlertSafeAsync($"WelraLin Alert — {device.Name}: {current}", $"Device: {device.Name}\r\nHost: {device.Host}\r\nCurrent status: {current}\r\nConfirmed after 3 failed checks.", false);
        }
    }

    /// <summary>
    /// Website counterpart of ProcessDeviceAlert with the same debounce; it shows tray notices and
    /// sends emails but writes no alert row to the database.
    /// </summary>
    private void ProcessWebsiteAlert(WebsiteMonitor website, string previous)
    {
        if (!websiteAlertConfirmations.TryGetValue(website.Id, out var state))
            websiteAlertConfirmations[website.Id] = state = new();
        var current = website.Status;
        if (!ConfirmTransition(state, current, out var recovered, out _)) return;

        if (recovered)
        {
            tray.Notify($"{website.Name} recovered", $"Website is responding again (HTTP {website.HttpStatus}).", false);
            _ = SendEmailAlertSafeAsync($"WelraLin Recovery — {website.Name}", $"Website: {website.Name}\r\nURL: {website.Url}\r\nStatus: {current}\r\nHTTP: {website.HttpStatus}", true);
        }
        else
        {
            tray.Notify($"{website.Name}: {current}", "Confirmed after 3 consecutive failed checks.", true);
            _ = SendEmailAlertSafeAsync($"WelraLin Alert — {website.Name}: {current}", $"Website: {website.Name}\r\nURL: {website.Url}\r\nCurrent status: {current}\r\nHTTP: {website.HttpStatus}\r\nConfirmed after 3 failed checks.", false);
        }
    }

    /// <summary>
    /// Tracks each resource metric per device with a band between 85 and 90 percent. For CPU, 92
    /// adds it and returns true, 87 keeps it and still returns true, and 84 removes it; a first
    /// reading of 87 with no warning recorded returns false.
    /// </summary>
    private bool ResourceIsWarning(long deviceId, string metric, double percent)
    {
        if (!resourceWarnings.TryGetValue(deviceId, out var warnings))
            resourceWarnings[deviceId] = warnings = new();

        // Use a hysteresis band so a value hovering around one threshold does
        // not manufacture a warning alert on every poll.
        if (percent >= 90) warnings.Add(metric);
        else if (percent < 85) warnings.Remove(metric);
        return warnings.Contains(metric);
    }

    /// <summary>
    /// Wraps the email call so any exception is logged instead of escaping from the discarded,
    /// unawaited task.
    /// </summary>
    private async Task SendEmailAlertSafeAsync(string subject, string body, bool recovery)
    {
        try { await EmailAlertService.SendAlertAsync(subject, body, recovery); }
        catch (Exception ex) { AppLogger.Error(ex); }
    }

    /// <summary>
    /// After the device is deleted, the history list is cleared and the charts redrawn so the
    /// canvases stop showing the removed device's metrics.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DevicesGrid.SelectedItem is not Device device)
            {
                System.Windows.MessageBox.Show("Select a device first.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (System.Windows.MessageBox.Show($"Delete {device.Name}?", "WelraLin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            db.DeleteDevice(device.Id);
            Devices.Remove(device);
            history.Clear();
            DrawCharts();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            System.Windows.MessageBox.Show("The device could not be deleted.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Deletes the selected website monitor after confirmation; any failure is logged and reported
    /// in a message box.
    /// </summary>
    private void DeleteWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (WebsitesGrid.SelectedItem is not WebsiteMonitor website)
            {
                System.Windows.MessageBox.Show("Select a website first.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (System.Windows.MessageBox.Show($"Delete {website.Name}?", "WelraLin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            db.DeleteWebsiteMonitor(website.Id);
            Websites.Remove(website);
            UpdateSummary();
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            System.Windows.MessageBox.Show("The website monitor could not be deleted.", "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Both collections are copied with ToList, so adding or deleting monitors while checks are
    /// awaited cannot disturb the enumeration. The semaphore allows five checks at a time across
    /// devices and websites combined. The lazy Select starts each lambda only when Task.WhenAll
    /// enumerates the concatenated sequence.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (refreshing) return;
        refreshing = true;
        try
        {
            StatusText.Text = "Checking monitors...";
            using var gate = new SemaphoreSlim(5);
            var deviceTasks = Devices.ToList().Select(async device =>
            {
                await gate.WaitAsync();
                try { await RefreshDeviceAsync(device); }
                finally { gate.Release(); }
            });
            var websiteTasks = Websites.ToList().Select(async website =>
            {
                await gate.WaitAsync();
                try { await RefreshWebsiteAsync(website); }
                finally { gate.Release(); }
            });
            await Task.WhenAll(deviceTasks.Concat(websiteTasks));
            // The success text is shown only when every task finishes; if anything escapes a
            // check, the catch shows an error text instead.
            StatusText.Text = $"Last refresh: {DateTime.Now:dd MMM yyyy HH:mm:ss}";
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            StatusText.Text = "Monitoring refresh completed with errors.";
        }
        finally
        {
            // The flag is cleared before UpdateSummary so the activity text reads "Monitoring
            // active" rather than "Checking monitors...".
            refreshing = false;
            UpdateSummary();
        }
    }

    /// <summary>
    /// Checks one device end to end: unprotects its password, fetches metrics through the Windows
    /// or Linux monitor according to DeviceType, adds the service, resource and TCP port checks,
    /// and sets Healthy or Warning. Every outcome is stored in deviceStates and passed to
    /// ProcessDeviceAlert.
    /// </summary>
    private async Task RefreshDeviceAsync(Device device)
    {
        // The previous status comes from deviceStates when present, otherwise from the device
        // itself, read before the next line overwrites it.
        var previousStatus = deviceStates.TryGetValue(device.Id, out var previous) ? previous : device.Status;
        // "Checking" makes the summary and problems card treat the device as unchecked while its
        // check is running, and ConfirmTransition ignores it.
        device.Status = "Checking";
        try
        {
            var password = CredentialProtector.Unprotect(device.EncryptedPassword);
            bool warning = false;

            LinuxMetrics metrics;
            // Only the exact string "Windows" selects this path; any other type goes to the Linux
            // monitor.
            if (device.DeviceType == "Windows")
            {
                // The Windows monitor call is started on a thread-pool thread with Task.Run; the
                // await resumes on the UI thread, so the device properties below are set there.
                var windowsResult = await Task.Run(() => windows.GetMetricsAsync(
                    device.Host, device.Username, password, device.ServiceName));
                // On failure the monitor's own status string becomes the device status. The return
                // leaves the method, so the monitor-check row and history reload after the try
                // block are skipped for this path.
                if (!windowsResult.Success || windowsResult.Metrics == null)
                {
                    device.Status = windowsResult.Status;
                    device.LastCheck = DateTime.Now.ToString("dd MMM HH:mm:ss");
                    StatusText.Text = device.Name + ": " + windowsResult.Message;
                    deviceStates[device.Id] = device.Status;
                    ProcessDeviceAlert(device, previousStatus);
                    return;
                }

                metrics = windowsResult.Metrics;
                device.ServiceStatus = windowsResult.ServiceStatus;
                // A Windows service reported as "DOWN" or "Not Found" turns an otherwise
                // successful check into Warning rather than a failure.
                if (windowsResult.ServiceStatus == "DOWN" || windowsResult.ServiceStatus == "Not Found") warning = true;
            }
            else
            {
                var linuxResult = await linux.GetMetricsAsync(device.Host, device.Port, device.Username, password);
                if (!linuxResult.Success || linuxResult.Metrics == null)
                {
                    // Authentication failures and errors keep their own statuses; every other
                    // failure status maps to Offline. The return below skips the same later steps
                    // as the Windows failure path.
                    device.Status = linuxResult.Status switch
                    {
                        MonitorStatus.AuthenticationFailed => "Auth Failed",
                        MonitorStatus.Error => "Error",
                        _ => "Offline"
                    };
                    device.LastCheck = DateTime.Now.ToString("dd MMM HH:mm:ss");
                    StatusText.Text = device.Name + ": " + linuxResult.Message;
                    deviceStates[device.Id] = device.Status;
                    ProcessDeviceAlert(device, previousStatus);
                    return;
                }

                metrics = linuxResult.Metrics;
                // The service check runs only when a service name is set; otherwise the column
                // shows "--".
                if (!string.IsNullOrWhiteSpace(device.ServiceName))
                {
                    var active = await linux.CheckServiceAsync(device.Host, device.Port, device.Username, password, device.ServiceName);
                    device.ServiceStatus = active ? "Active" : "DOWN";
                    if (!active) warning = true;
                }
                else device.ServiceStatus = "--";
            }

            device.CpuPercent = metrics.CpuPercent;
            device.MemoryPercent = metrics.MemoryPercent;
            device.DiskPercent = metrics.DiskPercent;
            device.Uptime = metrics.Uptime;
            device.LastCheck = metrics.CheckedAt.ToString("dd MMM HH:mm:ss");
            // Each metric passes through the hysteresis band, so any one of CPU, memory or disk at
            // 90% or more sets Warning, which holds until that metric drops below 85%.
            if (ResourceIsWarning(device.Id, "CPU", metrics.CpuPercent)) warning = true;
            if (ResourceIsWarning(device.Id, "Memory", metrics.MemoryPercent)) warning = true;
            if (ResourceIsWarning(device.Id, "Disk", metrics.DiskPercent)) warning = true;

            // The extra TCP check runs only for a positive TcpPort; a closed port gives Warning,
            // not a failure.
            if (device.TcpPort > 0)
            {
                var tcpOk = await universal.CheckTcpPortAsync(device.Host, device.TcpPort);
                device.PortStatus = tcpOk ? "Open" : "CLOSED";
                if (!tcpOk) warning = true;
            }
            else device.PortStatus = "--";

            device.Status = warning ? "Warning" : "Healthy";
            // Metrics are stored only for successful checks, so failed checks leave gaps in the
            // history rather than zero points.
            db.AddMetric(device.Id, metrics);
            deviceStates[device.Id] = device.Status;
            ProcessDeviceAlert(device, previousStatus);
        }
        catch (Exception ex)
        {
            // Any exception thrown during the check marks the device Error and still runs alert
            // processing, so repeated exceptions can confirm an alert.
            AppLogger.Error(ex);
            device.Status = "Error";
            device.LastCheck = DateTime.Now.ToString("dd MMM HH:mm:ss");
            deviceStates[device.Id] = device.Status;
            ProcessDeviceAlert(device, previousStatus);
        }
        // Each check that reaches here is recorded with a response time of 0; a failure to record
        // is only logged.
        try { db.AddMonitorCheck("Device", device.Id, device.Status, 0); }
        catch (Exception ex) { AppLogger.Error(ex); }
        // The charts reload only when this device is still the selected row, so background checks
        // of other devices leave them alone.
        if (ReferenceEquals(DevicesGrid.SelectedItem, device)) LoadHistory(device);
    }

    /// <summary>
    /// Checks one website. Unlike devices, no "Checking" status is set, so the old status stays
    /// visible until the result arrives. An exception marks the monitor Error and resets the HTTP,
    /// response and SSL fields to placeholders. Both paths feed ProcessWebsiteAlert, then record
    /// the check with its response time.
    /// </summary>
    private async Task RefreshWebsiteAsync(WebsiteMonitor website)
    {
        var previousStatus = websiteStates.TryGetValue(website.Id, out var previous) ? previous : website.Status;
        try
        {
            var result = await universal.CheckWebsiteMonitorAsync(website.Url);
            website.Status = result.Status;
            website.HttpStatus = result.HttpStatus;
            website.ResponseMs = result.ResponseMs;
            website.SslStatus = result.SslStatus;
            website.LastCheck = DateTime.Now.ToString("dd MMM HH:mm:ss");
            websiteStates[website.Id] = website.Status;
            ProcessWebsiteAlert(website, previousStatus);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            website.Status = "Error";
            website.HttpStatus = "--";
            website.ResponseMs = 0;
            website.SslStatus = "--";
            website.LastCheck = DateTime.Now.ToString("dd MMM HH:mm:ss");
            websiteStates[website.Id] = website.Status;
            ProcessWebsiteAlert(website, previousStatus);
        }
        try { db.AddMonitorCheck("Website", website.Id, website.Status, website.ResponseMs); }
        catch (Exception ex) { AppLogger.Error(ex); }
    }

    /// <summary>
    /// Selecting a device row loads that device's history and redraws the charts.
    /// </summary>
    private void DevicesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is Device d) LoadHistory(d);
    }

    /// <summary>
    /// Asks the database for the device's history with 60 as the size argument; on failure the
    /// charts are cleared rather than left showing another device's data.
    /// </summary>
    private void LoadHistory(Device device)
    {
        try
        {
            history = db.GetHistory(device.Id, 60);
            DrawCharts();
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            history.Clear();
            DrawCharts();
        }
    }

    /// <summary>
    /// Rebuilds every dashboard figure from the in-memory statuses. Matches here are exact and
    /// case-sensitive, unlike IsHealthyStatus, and a device whose status is in none of the three
    /// lists, such as Pending or Checking, counts only in the total.
    /// </summary>
    private void UpdateSummary()
    {
        UpdateLicenseDisplay();
        TotalText.Text = Devices.Count.ToString();
        var healthyCount = Devices.Count(x => x.Status == "Healthy");
        var warningCount = Devices.Count(x => x.Status == "Warning");
        var offlineCount = Devices.Count(x => x.Status == "Offline" || x.Status == "Auth Failed" || x.Status == "Error" || x.Status == "Timeout" || x.Status == "WinRM Config" || x.Status == "WinRM Unavailable");
        HealthyText.Text = healthyCount.ToString();
        WarningText.Text = warningCount.ToString();
        OfflineText.Text = offlineCount.ToString();
        WebsiteCountText.Text = Websites.Count.ToString();

        var checkedDevices = Devices.Where(x => x.Status != "Pending" && x.Status != "Checking").ToList();
        if (checkedDevices.Count > 0)
        {
            // The score uses checked devices only: 7 Healthy out of 9 checked gives 100 × 7 / 9 =
            // 77.8, rounded to 78 and shown in gold. Scores of 90 or more are green and those
            // below 70 red. Math.Round rounds halves to even, so 12.5 becomes 12.
            var score = (int)Math.Round(100.0 * checkedDevices.Count(x => x.Status == "Healthy") / checkedDevices.Count);
            OverallHealthText.Text = $"{score}% HEALTHY";
            OverallHealthText.Foreground = score >= 90 ? System.Windows.Media.Brushes.LimeGreen : score >= 70 ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.IndianRed;
            OverallHealthDetailText.Text = $"{healthyCount} healthy  •  {warningCount} warning  •  {offlineCount} critical/offline";

            // Only devices with a non-negative CPU value feed the averages and highest rows; if
            // none qualify, those texts and bars keep their previous values.
            var resourceDevices = checkedDevices.Where(x => x.CpuPercent >= 0).ToList();
            if (resourceDevices.Count > 0)
            {
                var avgCpu = resourceDevices.Average(x => x.CpuPercent);
                var avgMem = resourceDevices.Average(x => x.MemoryPercent);
                var avgDisk = resourceDevices.Average(x => x.DiskPercent);
                AverageCpuText.Text = avgCpu.ToString("0.0") + "%";
                AverageMemoryText.Text = avgMem.ToString("0.0") + "%";
                AverageDiskText.Text = avgDisk.ToString("0.0") + "%";
                AverageCpuBar.Value = avgCpu;
                AverageMemoryBar.Value = avgMem;
                AverageDiskBar.Value = avgDisk;
                // OrderByDescending is stable, so on a tie the device earliest in the collection
                // is named.
                var highestCpu = resourceDevices.OrderByDescending(x => x.CpuPercent).First();
                var highestMem = resourceDevices.OrderByDescending(x => x.MemoryPercent).First();
                var highestDisk = resourceDevices.OrderByDescending(x => x.DiskPercent).First();
                HighestCpuText.Text = $"Highest: {highestCpu.Name} — {highestCpu.CpuPercent:0.0}%";
                HighestMemoryText.Text = $"Highest: {highestMem.Name} — {highestMem.MemoryPercent:0.0}%";
                HighestDiskText.Text = $"Highest: {highestDisk.Name} — {highestDisk.DiskPercent:0.0}%";
            }
        }
        else
        {
            // With no checked devices, an empty list is told apart from one still waiting for
            // first results, and the averages reset to placeholders.
            OverallHealthText.Text = Devices.Count == 0 ? "NO DEVICES" : "CHECKING...";
            OverallHealthDetailText.Text = Devices.Count == 0 ? "Add a Windows or Linux device to begin monitoring." : "Waiting for monitoring results.";
            AverageCpuText.Text = AverageMemoryText.Text = AverageDiskText.Text = "--";
            AverageCpuBar.Value = AverageMemoryBar.Value = AverageDiskBar.Value = 0;
            HighestCpuText.Text = HighestMemoryText.Text = HighestDiskText.Text = "Highest: --";
        }

        UpdateProblemsCard();
        UpdateWebsiteHealthCard();
        UpdateSslCard();
        // The alerts card asks for five recent alerts; if the read fails it shows a single
        // placeholder message instead.
        try { UpdateAlertsCard(db.GetRecentAlerts(5)); }
        catch (Exception ex) { AppLogger.Error(ex); UpdateAlertsCard(new[] { "Recent alerts are temporarily unavailable." }); }

        MonitoringActivityText.Text = refreshing ? "Checking monitors..." : "Monitoring active";
        // A blank or "Never" LastCheck means no check has finished; once any monitor has one, the
        // detail line shows the current time as the last refresh.
        var checked_ = Devices.Select(x => x.LastCheck).Concat(Websites.Select(x => x.LastCheck)).Where(x => !string.IsNullOrWhiteSpace(x) && x != "Never").ToList();
        MonitoringDetailText.Text = checked_.Count == 0
            ? $"{Devices.Count + Websites.Count} monitors configured • waiting for first check"
            : $"Last refresh: {DateTime.Now:dd MMM HH:mm:ss}  •  {Devices.Count + Websites.Count} monitors configured";
    }

    /// <summary>
    /// Lists up to five websites, worst first: Offline, Error or Down, then Warning, then Pending
    /// or Checking, then the rest, with ties broken by name. With no websites it shows a single
    /// placeholder row and returns.
    /// </summary>
    private void UpdateWebsiteHealthCard()
    {
        WebsiteHealthPanel.Children.Clear();
        if (Websites.Count == 0)
        {
            WebsiteHealthSummaryText.Text = "0 monitored";
            WebsiteHealthFooterText.Text = "Add a website to begin monitoring.";
            WebsiteHealthPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "No websites configured.", Foreground = System.Windows.Media.Brushes.LightSlateGray, Margin = new Thickness(4,10,4,0) });
            return;
        }

        var priority = Websites
            .OrderBy(w => w.Status == "Offline" || w.Status == "Error" || w.Status == "Down" ? 0 : w.Status == "Warning" ? 1 : w.Status == "Pending" || w.Status == "Checking" ? 2 : 3)
            .ThenBy(w => w.Name)
            .Take(5)
            .ToList();
        foreach (var website in priority)
        {
            // Statuses not named here, including Pending and Checking, get the grey dot and text.
            var colour = website.Status switch
            {
                "Healthy" => System.Windows.Media.Brushes.LimeGreen,
                "Warning" => System.Windows.Media.Brushes.Gold,
                "Offline" or "Error" or "Down" => System.Windows.Media.Brushes.IndianRed,
                _ => System.Windows.Media.Brushes.LightSlateGray
            };
            var row = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(9, 24, 36)),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0,0,0,5),
                Padding = new Thickness(9,6,9,6)
            };
            // Five columns: the dot, the name filling the remaining width, then fixed widths for
            // status, response text and HTTP code.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(82) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(72) });
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = colour, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(dot, 0); grid.Children.Add(dot);
            var name = new System.Windows.Controls.TextBlock { Text = website.Name, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(name, 1); grid.Children.Add(name);
            var status = new System.Windows.Controls.TextBlock { Text = website.Status, Foreground = colour, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            System.Windows.Controls.Grid.SetColumn(status, 2); grid.Children.Add(status);
            var response = new System.Windows.Controls.TextBlock { Text = website.ResponseText, Foreground = System.Windows.Media.Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, TextAlignment = TextAlignment.Right };
            System.Windows.Controls.Grid.SetColumn(response, 3); grid.Children.Add(response);
            var http = new System.Windows.Controls.TextBlock { Text = website.HttpStatus, Foreground = System.Windows.Media.Brushes.LightSlateGray, VerticalAlignment = VerticalAlignment.Center, FontSize = 10, TextAlignment = TextAlignment.Right };
            System.Windows.Controls.Grid.SetColumn(http, 4); grid.Children.Add(http);
            row.Child = grid;
            WebsiteHealthPanel.Children.Add(row);
        }

        var healthy = Websites.Count(w => w.Status == "Healthy");
        var warning = Websites.Count(w => w.Status == "Warning");
        var offline = Websites.Count(w => w.Status == "Offline" || w.Status == "Error" || w.Status == "Down");
        // Pending is whatever remains after the three counted groups, so unknown statuses count as
        // pending too; 10 websites with 6 healthy, 1 warning and 2 offline leave 1 pending.
        var pending = Websites.Count - healthy - warning - offline;
        WebsiteHealthSummaryText.Text = $"{Websites.Count} monitored";
        WebsiteHealthFooterText.Text = $"{healthy} Healthy  •  {warning} Warning  •  {offline} Offline" + (pending > 0 ? $"  •  {pending} Pending" : "");
    }

    /// <summary>
    /// Devices and websites that are not Healthy, Pending or Checking count as problems. At most
    /// five rows are shown, devices first, with websites filling what is left, while the count
    /// shows the full total. With 4 problem devices and 3 problem websites, 4 device rows and 1
    /// website row appear and the count reads 7.
    /// </summary>
    private void UpdateProblemsCard()
    {
        ProblemsPanel.Children.Clear();
        var problemDevices = Devices.Where(x => x.Status != "Healthy" && x.Status != "Pending" && x.Status != "Checking").ToList();
        var problemWebsites = Websites.Where(x => x.Status != "Healthy" && x.Status != "Pending" && x.Status != "Checking").ToList();
        var total = problemDevices.Count + problemWebsites.Count;
        var shown = 0;

        foreach (var device in problemDevices.Take(5))
        {
            // Warning rows show CPU, RAM and disk rounded to whole percent, since a resource can
            // be what caused the Warning; other statuses show their status text.
            var detail = device.Status == "Warning" ? $"CPU {device.CpuPercent:0}%  •  RAM {device.MemoryPercent:0}%  •  Disk {device.DiskPercent:0}%" : device.Status;
            // Offline, Error and Auth Failed device rows are red and any other problem status
            // amber; for websites only Offline and Error are red.
            var critical = device.Status is "Offline" or "Error" or "Auth Failed";
            ProblemsPanel.Children.Add(CreateStatusRow(device.Name, detail, device.Status.ToUpperInvariant(), critical ? "#FF5A64" : "#FFC329"));
            shown++;
        }
        foreach (var website in problemWebsites.Take(Math.Max(0, 5 - shown)))
        {
            var detail = string.IsNullOrWhiteSpace(website.HttpStatus) ? website.Status : $"{website.Status}  •  {website.HttpStatus}";
            var critical = website.Status is "Offline" or "Error";
            ProblemsPanel.Children.Add(CreateStatusRow(website.Name, detail, website.Status.ToUpperInvariant(), critical ? "#FF5A64" : "#FFC329"));
            shown++;
        }

        ProblemsCountText.Text = total.ToString();
        if (total == 0)
            ProblemsPanel.Children.Add(CreateEmptyRow("All clear", "All checked monitors are healthy.", "#2DD67B"));
    }

    /// <summary>
    /// Keeps websites with certificate text other than blank, "--" or "Not HTTPS" and sorts them by
    /// days left, so Expired (−1) comes first and unparsed text (int.MaxValue) last, then takes
    /// five. Rows are red at 14 days or fewer, amber up to 30, green beyond that.
    /// </summary>
    private void UpdateSslCard()
    {
        SslPanel.Children.Clear();
        var sslWebsites = Websites
            .Where(w => !string.IsNullOrWhiteSpace(w.SslStatus) && w.SslStatus != "--" && w.SslStatus != "Not HTTPS")
            .Select(w => new { Website = w, Days = ParseSslDays(w.SslStatus) })
            .OrderBy(x => x.Days)
            .Take(5)
            .ToList();

        if (sslWebsites.Count == 0)
        {
            SslPanel.Children.Add(CreateEmptyRow("No certificate data", "HTTPS certificate information will appear after a check.", "#55B4FF"));
            return;
        }

        foreach (var item in sslWebsites)
        {
            var colour = item.Days <= 14 ? "#FF5A64" : item.Days <= 30 ? "#FFC329" : "#2DD67B";
            // Values of 99999 or more, including the int.MaxValue used for unparsed text, show the
            // raw status as the badge instead of a day count.
            var badge = item.Days >= 99999 ? item.Website.SslStatus : $"{item.Days} days";
            SslPanel.Children.Add(CreateSslStatusRow(item.Website.Name, item.Website.SslStatus, badge, colour));
        }
    }

    /// <summary>
    /// Draws at most four alert strings. A string containing "Recovery" or "recovered" in any case
    /// becomes a green recovery row; every other string is labelled a status change. An empty list
    /// shows a single placeholder row.
    /// </summary>
    private void UpdateAlertsCard(IReadOnlyList<string> alerts)
    {
        RecentAlertsPanel.Children.Clear();
        if (alerts.Count == 0)
        {
            RecentAlertsPanel.Children.Add(CreateEmptyRow("No recent alerts", "Status changes and recoveries will appear here.", "#55B4FF"));
            return;
        }

        foreach (var alert in alerts.Take(4))
        {
            var isRecovery = alert.Contains("Recovery", StringComparison.OrdinalIgnoreCase) || alert.Contains("recovered", StringComparison.OrdinalIgnoreCase);
            var colour = isRecovery ? "#2DD67B" : "#FF6B72";
            var title = isRecovery ? "Recovery" : "Status change";
            RecentAlertsPanel.Children.Add(CreateTimelineRow(title, alert, colour));
        }
    }

    /// <summary>
    /// Builds a certificate row: a coloured dot, the title above ellipsis-trimmed detail, and a
    /// rounded badge on the right, slightly smaller than CreateStatusRow. Colour strings are turned
    /// into brushes by BrushConverter, so each must be a string it accepts.
    /// </summary>
    private static System.Windows.Controls.Border CreateSslStatusRow(string title, string detail, string badge, string colour)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!,
            Margin = new Thickness(2, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(dot);

        var stack = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, FontSize = 10.5 });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = detail, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#8FA5B8")!, FontSize = 8.5, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var badgeBorder = new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#132B3B")!,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 1, 0)
        };
        badgeBorder.Child = new System.Windows.Controls.TextBlock { Text = badge, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!, FontWeight = FontWeights.SemiBold, FontSize = 8.5 };
        Grid.SetColumn(badgeBorder, 2);
        grid.Children.Add(badgeBorder);

        return new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0A1925")!,
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#173246")!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5, 9, 5),
            Margin = new Thickness(0, 0, 0, 4),
            Child = grid
        };
    }

    /// <summary>
    /// Shared layout for problem and placeholder rows: an auto-width dot, a star column with the
    /// title above trimmed detail, and an auto-width badge, inside a bordered rounded card.
    /// </summary>
    private static System.Windows.Controls.Border CreateStatusRow(string title, string detail, string badge, string colour)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!, Margin = new Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(dot);

        var stack = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, FontSize = 11 });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = detail, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#8FA5B8")!, FontSize = 9, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var badgeBorder = new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#132B3B")!,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 2, 0)
        };
        badgeBorder.Child = new System.Windows.Controls.TextBlock { Text = badge, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!, FontWeight = FontWeights.SemiBold, FontSize = 9 };
        Grid.SetColumn(badgeBorder, 2);
        grid.Children.Add(badgeBorder);

        return new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0A1925")!,
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#173246")!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 5),
            Child = grid
        };
    }

    /// <summary>
    /// Builds an alert timeline row: a round marker holding a coloured dot, then a title in that
    /// same colour above the trimmed detail text.
    /// </summary>
    private static System.Windows.Controls.Border CreateTimelineRow(string title, string detail, string colour)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var marker = new System.Windows.Controls.Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#132B3B")!,
            Margin = new Thickness(0, 0, 9, 0)
        };
        marker.Child = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)! };
        grid.Children.Add(marker);

        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 10, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)! });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = detail, FontSize = 9, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B7C7D6")!, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        return new System.Windows.Controls.Border { Child = grid, Margin = new Thickness(0, 0, 0, 3), Padding = new Thickness(5, 4, 5, 5) };
    }

    /// <summary>
    /// Placeholder rows reuse the status row layout with a fixed "OK" badge.
    /// </summary>
    private static System.Windows.Controls.Border CreateEmptyRow(string title, string detail, string colour) =>
        CreateStatusRow(title, detail, "OK", colour);

    /// <summary>
    /// "Expired" in any case gives −1. Otherwise the first space-separated word is parsed, so "23
    /// days" gives 23; a first word that is not an integer, or an empty text, gives int.MaxValue,
    /// which sorts last.
    /// </summary>
    private static int ParseSslDays(string text)
    {
        if (text.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return -1;
        return int.TryParse(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var days) ? days : int.MaxValue;
    }

    /// <summary>
    /// Canvases have no size until they are laid out, so each chart's Loaded event redraws once
    /// real dimensions exist.
    /// </summary>
    private void Chart_Loaded(object sender, System.Windows.RoutedEventArgs e) => DrawCharts();

    /// <summary>
    /// All three charts read the shared history list, so it must be assigned or cleared before this
    /// is called.
    /// </summary>
    private void DrawCharts()
    {
        DrawChart(CpuCanvas, history.Select(x => x.CpuPercent).ToList(), System.Windows.Media.Brushes.DodgerBlue);
        DrawChart(MemoryCanvas, history.Select(x => x.MemoryPercent).ToList(), System.Windows.Media.Brushes.MediumSeaGreen);
        DrawChart(DiskCanvas, history.Select(x => x.DiskPercent).ToList(), System.Windows.Media.Brushes.Goldenrod);
    }

    /// <summary>
    /// Clears the canvas, then stops if it is under 10 pixels in either direction. Three gridlines
    /// at 25%, 50% and 75% of the height are drawn even when there is no data.
    /// </summary>
    private static void DrawChart(Canvas canvas, IReadOnlyList<double> values, System.Windows.Media.Brush stroke)
    {
        canvas.Children.Clear();
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        if (w < 10 || h < 10) return;
        for (var i = 1; i < 4; i++)
        {
            var y = h * i / 4;
            canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0,
                X2 = w,
                Y1 = y,
                Y2 = y,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 49, 70)),
                StrokeThickness = 1
            });
        }
        // With no values, the chart keeps only its gridlines.
        if (values.Count == 0) return;
        var line = new System.Windows.Shapes.Polyline { Stroke = stroke, StrokeThickness = 2 };
        for (var i = 0; i < values.Count; i++)
        {
            // Points are spread evenly across the width: with w = 300 and 4 values, x is 0, 100,
            // 200 and 300. A single value has no spacing, so it sits at the right edge.
            var x = values.Count == 1 ? w : i * w / (values.Count - 1);
            // Values are clamped to 0–100, and y is inverted because canvas y grows downward: with
            // h = 200, a value of 75 gives y = 200 − 150 = 50.
            var value = Math.Clamp(values[i], 0, 100);
            var y = h - (value / 100 * h);
            line.Points.Add(new System.Windows.Point(x, y));
        }
        canvas.Children.Add(line);
    }
}
