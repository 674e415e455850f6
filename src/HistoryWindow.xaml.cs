/*
 * Draws a device's stored CPU, memory and disk history as three simple line charts on canvases.
 * `Load` turns the selected range into a time span and fetches the points since that moment into
 * the shared `data` list. It then calls `Draw`, which redraws all three canvases from that list.
 * Resizing a canvas calls `Draw` again without refetching, so the charts rescale to the new size.
 * Each `Plot` call clears its canvas and rebuilds the grid lines and polyline from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WelraLin.Models;
using WelraLin.Services;

namespace WelraLin;

public partial class HistoryWindow : Window
{
    private readonly DatabaseService db = new();
    private readonly Device device;
    private List<MetricPoint> data = new();

    public HistoryWindow(Device d)
    {
        InitializeComponent();
        device = d;
        TitleText.Text = d.Name;
        // Loading waits for `Loaded` because canvases have zero `ActualWidth` before layout, and
        // `Plot` would then draw nothing.
        Loaded += (_, _) => Load();
    }

    private void Range_Changed(object s, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` can fire inside `InitializeComponent` when the combo box's initial
        // item is applied, before `device` is assigned. The `IsLoaded` guard skips loading in that
        // case.
        if (IsLoaded) Load();
    }

    private void Canvas_SizeChanged(object s, SizeChangedEventArgs e) => Draw();

    private void Load()
    {
        // With no selection, or an unrecognised label, the range falls back to one hour.
        TimeSpan span = (RangeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() switch
        {
            "24 hours" => TimeSpan.FromHours(24),
            "7 days" => TimeSpan.FromDays(7),
            "30 days" => TimeSpan.FromDays(30),
            _ => TimeSpan.FromHours(1)
        };

        data = db.GetHistorySince(device.Id, DateTime.Now - span);
        Draw();
    }

    private void Draw()
    {
        Plot(CpuCanvas, x => x.CpuPercent);
        Plot(MemoryCanvas, x => x.MemoryPercent);
        Plot(DiskCanvas, x => x.DiskPercent);
    }

    private void Plot(Canvas c, Func<MetricPoint, double> f)
    {
        c.Children.Clear();
        // A line needs at least two points, and canvases narrower than 20 pixels are left empty.
        if (data.Count < 2 || c.ActualWidth < 20) return;

        double w = c.ActualWidth;
        double h = c.ActualHeight;

        // This draws three horizontal guides at 25%, 50% and 75% of the height; for example, h=200
        // gives y=50, 100 and 150.
        for (int i = 1; i < 4; i++)
        {
            double y = h * i / 4;
            c.Children.Add(new Line
            {
                X1 = 0,
                X2 = w,
                Y1 = y,
                Y2 = y,
                Stroke = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                StrokeThickness = 1
            });
        }

        var line = new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
            StrokeThickness = 2
        };

        for (int i = 0; i < data.Count; i++)
        {
            // Points are spaced evenly by index, not by timestamp; for example, five points with
            // w=400 give x=0, 100, 200, 300 and 400.
            double x = w * i / Math.Max(1, data.Count - 1);
            // Values are clamped to 0–100 and flipped because canvas y grows downward; for
            // example, 75% with h=200 gives y=200−150=50.
            double y = h - (Math.Clamp(f(data[i]), 0, 100) / 100.0 * h);
            line.Points.Add(new Point(x, y));
        }

        c.Children.Add(line);
    }
}
