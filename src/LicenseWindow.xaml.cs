/*
 * Shows the current licence state and lets the user activate a key or deactivate the licence.
 * `Refresh` rereads `LicenseService.Current` and rewrites the plan, customer, device limit and
 * update-period texts. It runs at construction and after each successful activation or
 * deactivation. Each action handler disables its own button while awaiting the service, then shows
 * the returned message in green on success or amber on failure.
 */
using System.Windows;
using System.Windows.Media;
using WelraLin.Services;

namespace WelraLin;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        LicenseInfo info = LicenseService.Current;

        PlanText.Text = info.DisplayName;
        // An unpaid licence shows no customer name.
        CustomerText.Text = info.IsPaid ? "Licensed to: " + info.Customer : "No licence key required";
        LimitText.Text = $"{info.DeviceLimit} devices";

        // A paid licence without an update date gets a fallback text. Otherwise the UTC date is
        // converted to local time and shown as day, abbreviated month and four-digit year.
        UpdatesText.Text = info.IsPaid
            ? (info.UpdatesUntilUtc is null
                ? "Update period unavailable"
                : $"Updates until {info.UpdatesUntilUtc.Value.ToLocalTime():dd MMM yyyy}")
            : "Free edition";
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the call returns, so repeated clicks cannot start
        // overlapping activations.
        ActivateButton.IsEnabled = false;
        MessageText.Text = "Contacting licence server…";
        var (ok, message) = await LicenseService.ActivateAsync(KeyBox.Text);
        MessageText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(45, 214, 123) : Color.FromRgb(255, 195, 41));
        MessageText.Text = message;
        if (ok)
        {
            // The key box is cleared only on success, so a rejected key stays visible for
            // correction.
            KeyBox.Clear();
            Refresh();
        }
        ActivateButton.IsEnabled = true;
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Deactivation asks for confirmation first, and any answer other than Yes leaves the
        // licence untouched.
        if (MessageBox.Show("Deactivate this licence on this computer and return WelraLin to the Free plan?", "WelraLin",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        DeactivateButton.IsEnabled = false;
        var (ok, message) = await LicenseService.DeactivateAsync();
        MessageText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(45, 214, 123) : Color.FromRgb(255, 195, 41));
        MessageText.Text = message;
        // On failure the displayed licence state is left as it was.
        if (ok) Refresh();
        DeactivateButton.IsEnabled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
