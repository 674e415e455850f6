/*
 * A dialog that collects connection details for a monitored device. It starts either blank for a
 * new device or filled in from an existing Device for editing. Test Connection checks the required
 * fields, runs an asynchronous check through the Linux SSH or Windows monitor chosen by the type
 * selector, and shows the returned message inline. Add validates host, username, password and
 * ports, builds a fresh Device in CreatedDevice that keeps the edited Id, and sets DialogResult to
 * true so the caller can read it. Cancel sets it to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelraLin.Models;
using WelraLin.Services;

namespace WelraLin;

public partial class AddDeviceWindow : Window
{
    /// <summary>
    /// The device being edited, or null when adding. Only its Id is reused when saving, so an
    /// edited device keeps its identity while every other field comes from the form.
    /// </summary>
    private readonly Device? editing;

    public Device? CreatedDevice { get; private set; }

    public AddDeviceWindow(Device? device = null)
    {
        InitializeComponent();
        editing = device;
        if (device != null)
        {
            Title = "Edit Device";
            DialogHeading.Text = "Edit Device";
            SaveDeviceButton.Content = "Save Changes";
            NameBox.Text = device.Name;
            HostBox.Text = device.Host;
            UsernameBox.Text = device.Username;
            PortBox.Text = device.Port.ToString();
            ServiceBox.Text = device.ServiceName;
            // A stored TCP port of 0 is shown as an empty box, which Add_Click turns back into 0
            // when saving.
            TcpPortBox.Text = device.TcpPort == 0 ? "" : device.TcpPort.ToString();
            // Compares each item's text with the stored type; if none matches, the selector keeps
            // whatever the XAML selects by default.
            foreach (ComboBoxItem item in TypeBox.Items)
            {
                if ((item.Content?.ToString() ?? "") == device.DeviceType)
                {
                    TypeBox.SelectedItem = item;
                    break;
                }
            }

            // If the stored password cannot be unprotected, the exception is swallowed and the box
            // stays empty, so saving fails validation until a password is typed again.
            try
            {
                PasswordBox.Password = CredentialProtector.Unprotect(device.EncryptedPassword);
            }
            catch { }
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Rect work = SystemParameters.WorkArea;
        // The maximum size is the work area less 24 pixels, but never below 400 by 600. For
        // example, a 700-pixel-high work area gives MaxHeight 676 and so Height 676 rather than
        // 740.
        MaxHeight = Math.Max(400, work.Height - 24);
        MaxWidth = Math.Max(600, work.Width - 24);
        Height = Math.Min(740, MaxHeight);
        Width = Math.Min(720, MaxWidth);

        if (Owner != null)
        {
            // Centres on the owner, then clamps the position to keep a 12-pixel margin inside the
            // work area. For example, an owner at Left 0 that is 400 wide, with this window 720
            // wide, gives -160, which is raised to work.Left + 12.
            Left = Math.Max(work.Left + 12,
                   Math.Min(Owner.Left + (Owner.ActualWidth - ActualWidth) / 2, work.Right - ActualWidth - 12));
            Top = Math.Max(work.Top + 12,
                  Math.Min(Owner.Top + (Owner.ActualHeight - ActualHeight) / 2, work.Bottom - ActualHeight - 12));
        }
        else
        {
            Left = work.Left + (work.Width - ActualWidth) / 2;
            Top = work.Top + (work.Height - ActualHeight) / 2;
        }
    }

    private void FormScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Events that are already handled and Ctrl+wheel are left to other handlers.
        if (e.Handled || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;

        ScrollViewer viewer = FormScrollViewer;
        if (viewer.ScrollableHeight <= 0)
            return;

        // Each standard 120-unit notch moves 48 pixels, and a positive Delta scrolls up. The
        // result is clamped to the range 0 to ScrollableHeight. Marking the event handled stops
        // the tunnelling wheel from being routed on to child controls.
        double next = Math.Max(0,
            Math.Min(viewer.ScrollableHeight, viewer.VerticalOffset - (e.Delta / 120.0) * 48));
        viewer.ScrollToVerticalOffset(next);
        e.Handled = true;
    }

    /// <summary>
    /// Falls back to "Linux" when nothing is selected.
    /// </summary>
    private string Type
        => (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Linux";

    private void TypeBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before these named
        // elements are assigned.
        if (PortPanel is null || ServiceLabel is null) return;
        PortPanel.Visibility = Type == "Linux"
            ? Visibility.Visible : Visibility.Collapsed;
        ServiceLabel.Text = Type == "Linux"
            ? "Optional Linux service (example: nginx)"
            : "Optional Windows service (example: Spooler)";
    }

    private void Cancel_Click(object s, RoutedEventArgs e)
        => DialogResult = false;

    private async void TestConnection_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text) ||
            string.IsNullOrWhiteSpace(UsernameBox.Text) ||
            string.IsNullOrEmpty(PasswordBox.Password))
        {
            TestStatusText.Text = "Enter host, username and password.";
            return;
        }

        // The button is disabled for the duration of the test and re-enabled in finally, which
        // also covers the early return on an unparsable port.
        TestButton.IsEnabled = false;
        try
        {
            (bool ok, string message) result;

            if (Type == "Linux")
            {
                if (!int.TryParse(PortBox.Text, out int port))
                {
                    TestStatusText.Text = "Invalid SSH port.";
                    return;
                }

                result = await new LinuxSshMonitor().TestConnectionAsync(
                    HostBox.Text.Trim(), port, UsernameBox.Text.Trim(), PasswordBox.Password);
            }
            else
            {
                result = await new WindowsMonitor().TestConnectionAsync(
                    HostBox.Text.Trim(), UsernameBox.Text.Trim(), PasswordBox.Password);
            }

            TestStatusText.Text = result.message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void Add_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text) ||
            string.IsNullOrWhiteSpace(UsernameBox.Text) ||
            string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show("Enter host, username and password.");
            return;
        }

        // Non-Linux devices always store 22 because the SSH port box is ignored for them; for
        // Linux, TryParse overwrites the value.
        int port = 22;
        if (Type == "Linux" && (!int.TryParse(PortBox.Text, out port) || port is < 1 or > 65535))
        {
            MessageBox.Show("Invalid SSH port.");
            return;
        }

        // The TCP port is optional: an empty box stays 0, and otherwise the value must parse and
        // fall within 1–65535.
        int tcpPort = 0;
        if (!string.IsNullOrWhiteSpace(TcpPortBox.Text) &&
            (!int.TryParse(TcpPortBox.Text, out tcpPort) || tcpPort is < 1 or > 65535))
        {
            MessageBox.Show("Invalid TCP port.");
            return;
        }

        // The password is protected again from the box on every save, including edits.
        CreatedDevice = new Device
        {
            Id = editing?.Id ?? 0,
            Name = string.IsNullOrWhiteSpace(NameBox.Text)
                    ? HostBox.Text.Trim()
                    : NameBox.Text.Trim(),
            Host = HostBox.Text.Trim(),
            Port = port,
            Username = UsernameBox.Text.Trim(),
            EncryptedPassword = CredentialProtector.Protect(PasswordBox.Password),
            DeviceType = Type,
            ServiceName = ServiceBox.Text.Trim(),
            TcpPort = tcpPort
        };

        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
