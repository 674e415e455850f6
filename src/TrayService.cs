using System.Windows.Forms;

namespace WelraLin;

/// <summary>
/// The notification area icon. Its events are raised on the Windows Forms message loop, so
/// MainWindow moves them to its own dispatcher.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon icon;

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    public TrayService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        // The repo has no icon art, so the system's application icon is used.
        icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "WelraLin", ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// problem is true for confirmed failures, which get the error icon; information and
    /// recoveries get the information icon.
    /// </summary>
    public void Notify(string title, string text, bool problem)
        => icon.ShowBalloonTip(5000, title, text, problem ? ToolTipIcon.Error : ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding first removes the icon at once instead of leaving it until the mouse passes over.
        icon.Visible = false;
        icon.Dispose();
    }
}
