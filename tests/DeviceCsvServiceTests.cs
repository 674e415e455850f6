/*
 * Tests DeviceCsvService by writing CSV text to temp files and parsing it against a list of
 * devices already known. Export output is fed back through Parse, the template is parsed as it is,
 * and bad headers and rows check the error text. Errors number rows with the header counted as row
 * 1.
 */
using WelraLin.Models;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class DeviceCsvServiceTests
{
    private static string WriteCsv(string text)
    {
        // The encoding writes a UTF-8 byte order mark first, so Parse has to read past it to match
        // the first column name.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
        return path;
    }

    [Fact]
    public void Export_ThenParseWithPasswords_ImportsTheSameDevices()
    {
        var name = Guid.NewGuid().ToString("N")[..8];
        var devices = new[]
        {
            new Device { Name = name + " one", Host = name + ".linux.test", Port = 22, Username = "root", DeviceType = "Linux", ServiceName = "nginx", TcpPort = 8080 },
            new Device { Name = name + " \"two\", east", Host = name + ".windows.test", Port = 5985, Username = @"CORP\admin", DeviceType = "Windows" }
        };
        // Export leaves the password as an empty quoted field after the username, so these
        // replacements give each row a password before parsing.
        var csv = DeviceCsvService.Export(devices)
            .Replace("\"root\",\"\"", "\"root\",\"pw one\"").Replace("\"CORP\\admin\",\"\"", "\"CORP\\admin\",\"pw two\"");

        var (imported, errors) = DeviceCsvService.Parse(WriteCsv(csv), Array.Empty<Device>());

        Assert.Empty(errors);
        Assert.Equal(devices.Select(d => (d.Name, d.DeviceType, d.Host, d.Port, d.Username, d.ServiceName, d.TcpPort)),
            imported.Select(d => (d.Name, d.DeviceType, d.Host, d.Port, d.Username, d.ServiceName, d.TcpPort)));
        // Parse stores each password protected, in row order.
        Assert.Equal(new[] { "pw one", "pw two" }, imported.Select(d => CredentialProtector.Unprotect(d.EncryptedPassword)));

        // As ImportDevices_Click does it: the parsed batch goes to the database in one call.
        var db = new DatabaseService();
        db.Initialise();
        db.AddDevicesBatch(imported);
        var stored = db.GetDevices();
        Assert.All(imported, d => Assert.Equal(d.Host, stored.Single(s => s.Id == d.Id).Host));
    }

    [Fact]
    public void Parse_OfTheTemplateAsItIs_ReportsItsBlankPasswords()
    {
        var (imported, errors) = DeviceCsvService.Parse(WriteCsv(DeviceCsvService.Template), Array.Empty<Device>());
        Assert.Empty(imported);
        // Both template rows fail the required-field check, so nothing is imported.
        Assert.Equal(new[] { "Row 2: name, host, username and password are required.", "Row 3: name, host, username and password are required." }, errors);
    }

    [Fact]
    public void Parse_ReportsMissingAndDuplicateColumns()
    {
        // Header names match without regard to case, so "host" duplicates "Host", and the error
        // keeps the name as written. Port and Username are reported missing, but the other absent
        // columns are not.
        var (imported, errors) = DeviceCsvService.Parse(WriteCsv("Name,Type,Host,host,Password\r\nA,Linux,h,h,p\r\n"), Array.Empty<Device>());
        Assert.Empty(imported);
        Assert.Equal(new[] { "Duplicate column: host", "Missing column: Port", "Missing column: Username" }, errors);
    }

    [Fact]
    public void Parse_ReportsEachBadRowAndKeepsReading()
    {
        var existing = new[] { new Device { Host = "existing.test", Port = 22, Username = "root", DeviceType = "Linux" } };
        var csv = DeviceCsvService.Header + "\r\n" +
                  "A,Solaris,a.test,22,u,p,,\r\n" +
                  "B,Linux,b.test,70000,u,p,,\r\n" +
                  "C,Linux,c.test,22,u,p,,99999\r\n" +
                  "D,Linux,EXISTING.test,22,root,p,,\r\n" +
                  "E,\"Linux\"x,e.test,22,u,p,,\r\n" +
                  "F,linux,f.test,22,u,p,,\r\n" +
                  "G,LINUX,f.test,22,u,other,,\r\n";

        var (imported, errors) = DeviceCsvService.Parse(WriteCsv(csv), existing);

        Assert.Equal("F", Assert.Single(imported).Name);
        Assert.Equal("Linux", imported[0].DeviceType);
        Assert.Equal(6, errors.Count);
        Assert.Equal("Row 2: type must be Linux or Windows.", errors[0]);
        Assert.Equal("Row 3: port must be 1–65535.", errors[1]);
        Assert.Equal("Row 4: TCP port must be 1–65535.", errors[2]);
        Assert.Equal("Row 5: duplicate device EXISTING.test.", errors[3]);
        Assert.StartsWith("Row 6: ", errors[4]);
        Assert.Equal("Row 8: duplicate device f.test.", errors[5]);
    }
}
