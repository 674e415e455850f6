/*
 * Converts devices to and from CSV with a fixed header. Export quotes every field and leaves
 * Password blank. Parse reads a file with TextFieldParser, finds columns by header name, checks
 * each record and returns the accepted devices with per-row error messages, so a file with some
 * bad rows still imports its good ones. One key set catches duplicates against the existing
 * devices and against earlier rows alike.
 */
using System.Text;
using Microsoft.VisualBasic.FileIO;
using WelraLin.Models;
namespace WelraLin.Services;
public static class DeviceCsvService
{
    public const string Header = "Name,Type,Host,Port,Username,Password,ServiceName,TcpPort";
    /// <summary>Template suitable for saving as a CSV file.</summary>
    public static string Template => Header + "\r\n" +
        "Linux Server 01,Linux,192.168.1.10,22,admin,,,\r\n" +
        "Windows Server 01,Windows,192.168.1.20,5985,administrator,,,\r\n";
    /// <summary>
    /// Quoting the value and doubling inner quotes keeps commas and line breaks inside one field. A
    /// value starting with =, +, -, @, tab or CR gets a leading apostrophe so a spreadsheet shows
    /// it as text instead of evaluating it.
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0])) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
    public static string Export(IEnumerable<Device> devices)
    {
        var sb = new StringBuilder(Header + "\r\n");
        foreach (var d in devices)
        {
            // A zero TcpPort is written blank, which Parse reads back as 0. Because Password is
            // always empty, Parse rejects every exported row until a password is filled in.
            sb.AppendLine(string.Join(",", new[] { d.Name, d.DeviceType, d.Host, d.Port.ToString(), d.Username, "", d.ServiceName, d.TcpPort == 0 ? "" : d.TcpPort.ToString() }.Select(Escape)));
        }
        return sb.ToString();
    }
    public static (List<Device> Devices, List<string> Errors) Parse(string path, IEnumerable<Device> existing)
    {
        var devices = new List<Device>(); var errors = new List<string>();
        // Matching ignores case, and each accepted row adds its own key, so a later row with the
        // same key in the same file is also rejected.
        var keys = new HashSet<string>(existing.Select(Key), StringComparer.OrdinalIgnoreCase);
        using var parser = new TextFieldParser(path, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",");
        string[]? header;
        try { header = parser.ReadFields(); } catch (MalformedLineException ex) { return (devices, new List<string> { "Invalid header: " + ex.Message }); }
        if (header is null) return (devices, new List<string> { "The CSV file is empty." });
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Looking columns up by name makes their order irrelevant; a leading byte-order mark is
        // stripped so the first column still matches.
        for (int i = 0; i < header.Length; i++) if (!columns.TryAdd(header[i].Trim().TrimStart('\uFEFF'), i)) errors.Add("Duplicate column: " + header[i]);
        foreach (var required in new[] { "Name", "Type", "Host", "Port", "Username", "Password" }) if (!columns.ContainsKey(required)) errors.Add("Missing column: " + required);
        if (errors.Count > 0) return (devices, errors);
        // The header counts as row 1, so error messages number the first record as row 2.
        int row = 1;
        while (!parser.EndOfData)
        {
            row++; string[] fields;
            try { fields = parser.ReadFields() ?? Array.Empty<string>(); } catch (MalformedLineException ex) { errors.Add($"Row {row}: {ex.Message}"); continue; }
            if (fields.All(string.IsNullOrWhiteSpace)) continue;
            // A short row yields "" for missing trailing columns instead of throwing. The password is
            // taken untrimmed, as typed.
            string Get(string name, bool trim = true) => columns.TryGetValue(name, out var i) && i < fields.Length ? (trim ? fields[i].Trim() : fields[i]) : "";
            var name = Get("Name"); var type = Get("Type"); var host = Get("Host"); var user = Get("Username"); var pass = Get("Password", false);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass)) { errors.Add($"Row {row}: name, host, username and password are required."); continue; }
            if (!type.Equals("Linux", StringComparison.OrdinalIgnoreCase) && !type.Equals("Windows", StringComparison.OrdinalIgnoreCase)) { errors.Add($"Row {row}: type must be Linux or Windows."); continue; }
            if (!int.TryParse(Get("Port"), out var port) || port is < 1 or > 65535) { errors.Add($"Row {row}: port must be 1–65535."); continue; }
            var tcpText = Get("TcpPort"); var tcp = 0; if (tcpText.Length > 0 && (!int.TryParse(tcpText, out tcp) || tcp is < 1 or > 65535)) { errors.Add($"Row {row}: TCP port must be 1–65535."); continue; }
            // Type is stored as exactly "Linux" or "Windows" whatever its case in the file, and
            // the password is kept only in protected form.
            var device = new Device { Name = name, DeviceType = type.Equals("Linux", StringComparison.OrdinalIgnoreCase) ? "Linux" : "Windows", Host = host, Port = port, Username = user, EncryptedPassword = CredentialProtector.Protect(pass), ServiceName = Get("ServiceName"), TcpPort = tcp };
            if (!keys.Add(Key(device))) { errors.Add($"Row {row}: duplicate device {host}."); continue; }
            devices.Add(device);
        }
        return (devices, errors);
    }
    private static string Key(Device d) => $"{d.DeviceType}|{d.Host}|{d.Port}|{d.Username}";
}
