/*
 * Edits the email alert and history retention settings in a dialog. The constructor fills the
 * boxes from the saved settings, and ReadEmailSettings turns the email boxes back into a settings
 * object. Send test passes that object with the typed password to EmailAlertService.SendTestAsync,
 * and Save stores it with EmailAlertService.Save after writing the retention days. Setting
 * DialogResult closes the dialog and tells the caller whether anything was saved.
 */
using System.Windows;
using WelraLin.Services;

namespace WelraLin;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Holds the stored encrypted password, which a blank password box keeps.
    /// </summary>
    private readonly EmailAlertSettings loaded = EmailAlertService.Load();

    public SettingsWindow()
    {
        InitializeComponent();
        EnabledBox.IsChecked = loaded.Enabled;
        SmtpHostBox.Text = loaded.SmtpHost;
        SmtpPortBox.Text = loaded.SmtpPort.ToString();
        UseSslBox.IsChecked = loaded.UseSsl;
        UsernameBox.Text = loaded.Username;
        FromAddressBox.Text = loaded.FromAddress;
        RecipientsBox.Text = loaded.Recipients;
        SendProblemsBox.IsChecked = loaded.SendProblems;
        SendRecoveriesBox.IsChecked = loaded.SendRecoveries;
        var retention = HistoryRetentionSettings.Load();
        RawDaysBox.Text = retention.RawDays.ToString();
        HourlyDaysBox.Text = retention.HourlyDays.ToString();
    }

    /// <summary>
    /// A new settings object each time, because SendTestAsync writes the typed password into the
    /// one it is given. Returns null after telling the user when the port is not 1-65535.
    /// </summary>
    private EmailAlertSettings? ReadEmailSettings()
    {
        // "0", "70000" and non-numeric text all fail here, and no other email field is checked in
        // this method.
        if (!int.TryParse(SmtpPortBox.Text, out int port) || port is < 1 or > 65535)
        {
            MessageBox.Show("Invalid SMTP port.");
            return null;
        }

        return new EmailAlertSettings
        {
            Enabled = EnabledBox.IsChecked == true,
            SmtpHost = SmtpHostBox.Text.Trim(),
            SmtpPort = port,
            UseSsl = UseSslBox.IsChecked == true,
            Username = UsernameBox.Text.Trim(),
            EncryptedPassword = loaded.EncryptedPassword,
            FromAddress = FromAddressBox.Text.Trim(),
            Recipients = RecipientsBox.Text,
            SendProblems = SendProblemsBox.IsChecked == true,
            SendRecoveries = SendRecoveriesBox.IsChecked == true
        };
    }

    private async void SendTest_Click(object s, RoutedEventArgs e)
    {
        if (ReadEmailSettings() is not { } settings) return;
        // The button stays disabled while the send runs, so a second test cannot start before the
        // first ends, and finally re-enables it whether the send worked or threw.
        TestButton.IsEnabled = false;
        TestStatusText.Text = "Sending...";
        try
        {
            await EmailAlertService.SendTestAsync(settings, PasswordBox.Password);
            TestStatusText.Text = "Test email sent.";
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            TestStatusText.Text = "Test email failed: " + ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

    private void Save_Click(object s, RoutedEventArgs e)
    {
        if (ReadEmailSettings() is not { } settings) return;
        // Only the number format is checked here; no range is checked in this method.
        if (!int.TryParse(RawDaysBox.Text, out int rawDays) || !int.TryParse(HourlyDaysBox.Text, out int hourlyDays))
        {
            MessageBox.Show("Invalid number of retention days.");
            return;
        }

        try
        {
            // Retention is written before the email settings, so when the email save throws, the
            // new retention values are already stored.
            new HistoryRetentionSettings { RawDays = rawDays, HourlyDays = hourlyDays }.Save();
            EmailAlertService.Save(settings, PasswordBox.Password);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // Range errors are shown to the user as they are and not logged; any other failure is
            // logged first.
            MessageBox.Show(ex.Message, "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            MessageBox.Show("The settings could not be saved: " + ex.Message, "WelraLin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This is reached only when both saves succeed, so the caller sees true only then.
        DialogResult = true;
    }
}
