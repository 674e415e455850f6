/*
 * A dialog that takes a URL and an optional name and, on Add, places a WebsiteMonitor in
 * CreatedMonitor and closes with DialogResult true.
 */
using System.Windows;
using WelraLin.Models;

namespace WelraLin;

public partial class AddWebsiteWindow : Window
{
    public WebsiteMonitor CreatedMonitor { get; private set; }

    public AddWebsiteWindow()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

    private void Add_Click(object s, RoutedEventArgs e)
    {
        string url = UrlBox.Text.Trim();
        // Only absolute http or https URLs pass; "example.com" fails because it is not absolute.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
         || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            MessageBox.Show("Enter a URL beginning with http:// or https://.");
            return;
        }

        CreatedMonitor = new WebsiteMonitor
        {
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? uri.Host : NameBox.Text.Trim(),
            Url = url
        };
        DialogResult = true;
    }
}
