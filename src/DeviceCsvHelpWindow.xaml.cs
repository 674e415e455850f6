/*
 * A help window that lists the columns expected in a device import CSV and lets the user save a
 * starter template file. The constructor fills a grid with fixed column descriptions. The save
 * handler asks for a target path and writes `DeviceCsvService.Template` there. It then reports
 * success, or logs the exception and shows its message.
 */
using System;
using System.Windows;
using WelraLin.Services;

namespace WelraLin;

public partial class DeviceCsvHelpWindow : Window
{
    public DeviceCsvHelpWindow()
    {
        InitializeComponent();
        // The rows are fixed records bound straight to the grid, so the order written here is the
        // order the user sees.
        ColumnsGrid.ItemsSource = new[]
        {
            new ColumnInfo("Name", "Yes", "Friendly device name, e.g. Linux Server 01"),
            new ColumnInfo("Type", "Yes", "Linux or Windows only"),
            new ColumnInfo("Host", "Yes", "IP address or DNS hostname"),
            new ColumnInfo("Port", "Yes", "SSH usually 22; WinRM HTTP usually 5985"),
            new ColumnInfo("Username", "Yes", "Login account; Windows may use DOMAIN\\user"),
            new ColumnInfo("Password", "Yes", "Device password (plain text in CSV)"),
            new ColumnInfo("ServiceName", "No", "Optional service to monitor; leave blank if unused"),
            new ColumnInfo("TcpPort", "No", "Optional extra TCP port; leave blank if unused")
        };
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save device CSV template",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "welralin-devices-template.csv"
        };

        // `ShowDialog` returns a nullable bool, and both cancel (false) and null skip the write.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // `Encoding.UTF8` writes a byte order mark at the start of the file, which spreadsheet
            // editors use to detect the encoding.
            System.IO.File.WriteAllText(dialog.FileName, DeviceCsvService.Template, System.Text.Encoding.UTF8);
            MessageBox.Show(this, "Template saved. Open it in your spreadsheet editor, replace the sample rows, and save as CSV UTF-8.",
                "WelraLin", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from the write, such as a denied or locked path, is logged and shown,
            // and the window stays open so the user can retry.
            AppLogger.Error(ex);
            MessageBox.Show(this, "Could not save the template: " + ex.Message, "WelraLin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// `Required` holds display text ("Yes"/"No") rather than a bool, because it is only shown in
    /// the grid.
    /// </summary>
    private sealed record ColumnInfo(string Name, string Required, string Description);
}
