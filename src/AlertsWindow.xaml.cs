/*
 * A window that lists up to 500 alert records from the database, optionally narrowed to problems
 * or recoveries. Each filter button sets the shared filter field and calls Refresh, which rebuilds
 * every row from scratch and recomputes the summary. Rows are classified by matching text:
 * recovery wording shows green, "offline" shows red as critical, and anything else shows amber as
 * a warning. Clear asks for confirmation, deletes the history and reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelraLin.Models;
using WelraLin.Services;

namespace WelraLin;

public partial class AlertsWindow : Window
{
    private readonly DatabaseService db = new DatabaseService();
    /// <summary>
    /// Recognised values are "All", "Problems" and "Recoveries"; any other value shows every alert.
    /// </summary>
    private string filter = "All";

    public AlertsWindow()
    {
        InitializeComponent();
        // Initialise runs before the first read in Refresh.
        db.Initialise();
        Refresh();
    }

    private void Refresh()
    {
        List<AlertRecord> alerts = db.GetAlerts(500);
        IEnumerable<AlertRecord> filtered = alerts;
        if (filter == "Problems") filtered = alerts.Where(a => !IsRecovery(a));
        if (filter == "Recoveries") filtered = alerts.Where(IsRecovery);

        AlertsPanel.Children.Clear();
        var rows = filtered.ToList();
        if (rows.Count == 0)
            AlertsPanel.Children.Add(new TextBlock
            {
                Text = "No alerts match this filter.",
                Foreground = Brushes.LightSteelBlue,
                Margin = new Thickness(18, 24, 18, 24)
            });
        foreach (var a in rows) AlertsPanel.Children.Add(Row(a));
        // Counts come from the full fetched list, not the filtered rows, so the summary is the
        // same under every filter and problems plus recoveries always equals the total.
        SummaryText.Text = $"{alerts.Count} alerts  •  {alerts.Count(a => !IsRecovery(a))} problems  •  {alerts.Count(IsRecovery)} recoveries";
    }

    /// <summary>
    /// An alert counts as a recovery if "recover" appears case-insensitively in its severity or
    /// message, or "healthy" appears in its message. For example, the message "Device recovered"
    /// qualifies.
    /// </summary>
    private static bool IsRecovery(AlertRecord a)
        => a.Severity.Contains("recover", StringComparison.OrdinalIgnoreCase)
        || a.Message.Contains("recover", StringComparison.OrdinalIgnoreCase)
        || a.Message.Contains("healthy", StringComparison.OrdinalIgnoreCase);

    private Border Row(AlertRecord a)
    {
        bool recovered = IsRecovery(a);
        // Recovery is tested first below, so an alert mentioning both "offline" and "recover" is
        // shown as RECOVERY.
        bool critical = a.Severity.Contains("offline", StringComparison.OrdinalIgnoreCase)
        || a.Message.Contains("offline", StringComparison.OrdinalIgnoreCase);

        var accent = (Color)ColorConverter.ConvertFromString(recovered ? "#2DD67B" : critical ? "#FF5964" : "#FFBE2E");
        var grid = new Grid { Margin = new Thickness(4, 3, 4, 3) };
        // The five columns are badge, device, severity, message and time. A width of 1 marks the
        // star column, which gives the message all remaining space.
        foreach (double w in new double[] { 130, 160, 140, 1, 150 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w == 1 ? new GridLength(1, GridUnitType.Star) : new GridLength(w)
            });

        // An alpha of 35 out of 255 gives the badge a faint tint of the accent colour.
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(35, accent.R, accent.G, accent.B)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 5, 9, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = recovered ? "RECOVERY" : critical ? "CRITICAL" : "WARNING",
                Foreground = new SolidColorBrush(accent),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            }
        };
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);
        Add(grid, new TextBlock { Text = a.DeviceName, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }, 1);
        Add(grid, new TextBlock { Text = a.Severity, Foreground = Brushes.LightSteelBlue, VerticalAlignment = VerticalAlignment.Center }, 2);
        Add(grid, new TextBlock { Text = a.Message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, 3);
        // A CreatedAt of DateTime.MinValue is shown as "--".
        Add(grid, new TextBlock { Text = a.CreatedAt == DateTime.MinValue ? "--" : a.CreatedAt.ToString("dd MMM yyyy  HH:mm:ss"), Foreground = Brushes.LightSteelBlue, VerticalAlignment = VerticalAlignment.Center }, 4);
        return new Border
        {
            Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0B202D"),
            BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#17394D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 7),
            Child = grid
        };
    }

    private static void Add(Grid g, UIElement e, int c)
    {
        Grid.SetColumn(e, c);
        g.Children.Add(e);
    }

    private void All_Click(object s, RoutedEventArgs e)
    {
        filter = "All";
        Refresh();
    }

    private void Problems_Click(object s, RoutedEventArgs e)
    {
        filter = "Problems";
        Refresh();
    }

    private void Recoveries_Click(object s, RoutedEventArgs e)
    {
        filter = "Recoveries";
        Refresh();
    }

    private void Clear_Click(object s, RoutedEventArgs e)
    {
        // History is cleared only when the user answers Yes.
        if (MessageBox.Show("Clear all alert history? This cannot be undone.",
        "WelraLin", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            db.ClearAlerts();
            Refresh();
        }
    }
}
