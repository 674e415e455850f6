using System.Windows;
using System.Windows.Controls;
using WelraLin.Services;

namespace WelraLin;

public partial class WindowsSetupWindow : Window
{
    public WindowsSetupWindow()
    {
        InitializeComponent();
        UpdateCommands();
    }

    private void HostBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCommands();

    /// <summary>
    /// The commands follow the host box, so the TrustedHosts line names the device being set up.
    /// </summary>
    private void UpdateCommands()
    {
        var host = string.IsNullOrWhiteSpace(HostBox.Text) ? "<host>" : HostBox.Text.Trim();
        CommandsBox.Text =
            "# 1. On the Windows device: enable PowerShell remoting (WinRM then listens on TCP 5985).\r\n" +
            "Enable-PSRemoting -Force\r\n\r\n" +
            "# 2. On this computer, when the device is not in the same domain: trust the device.\r\n" +
            $"Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{host}' -Concatenate -Force\r\n\r\n" +
            "# 3. For a local account on the device, sign in as COMPUTERNAME\\username.\r\n";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(CommandsBox.Text);
        }
        catch (Exception ex)
        {
            // The clipboard can be held by another program for a moment.
            AppLogger.Error(ex);
            MessageBox.Show("Could not copy the commands: " + ex.Message, "WelraLin");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
