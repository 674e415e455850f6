/*
 * Tests EmailAlertService against a netDumbster SMTP server, which each test starts on the port
 * LinuxSshMonitorTests.ClosedPort returns and which Dispose stops. Settings gives plain SMTP to
 * that server with two recipients. The alert and save tests write the settings file under
 * LocalApplicationData through EmailAlertService.Save.
 */
using netDumbster.smtp;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class EmailAlertServiceTests : IDisposable
{
    private readonly SimpleSmtpServer server = SimpleSmtpServer.Start(LinuxSshMonitorTests.ClosedPort());

    public void Dispose() => server.Dispose();

    private EmailAlertSettings Settings() => new()
    {
        SmtpHost = "127.0.0.1", SmtpPort = server.Configuration.Port, UseSsl = false,
        FromAddress = "welralin@x.test", Recipients = "a@x.test; b@x.test"
    };

    [Fact]
    public async Task SendTest_DeliversOneMessageToEveryRecipient()
    {
        await EmailAlertService.SendTestAsync(Settings(), "");

        var message = Assert.Single(server.ReceivedEmail);
        Assert.Equal("WelraLin Test Email", message.Headers["Subject"]);
        Assert.Equal(new[] { "a@x.test", "b@x.test" }, message.ToAddresses.Select(a => a.Address));
    }

    [Fact]
    public async Task SendAlert_FollowsTheSavedSwitches()
    {
        // Each tuple is: enabled, send problems, send recoveries, whether the alert is a recovery,
        // and how many emails are expected. Only an enabled setting whose switch matches the
        // alert's kind sends one.
        foreach (var (enabled, problems, recoveries, recovery, sent) in new[]
                 {
                     (false, true, true, false, 0), (true, false, true, false, 0), (true, true, false, true, 0),
                     (true, true, false, false, 1), (true, false, true, true, 1)
                 })
        {
            var settings = Settings();
            (settings.Enabled, settings.SendProblems, settings.SendRecoveries) = (enabled, problems, recoveries);
            // SendAlertAsync takes no settings, so each case is saved first for it to read.
            EmailAlertService.Save(settings, "");
            server.ClearReceivedEmail();

            await EmailAlertService.SendAlertAsync("WelraLin Alert", "Device: web\r\nCurrent status: Offline", recovery);

            Assert.Equal(sent, server.ReceivedEmailCount);
        }
    }

    [Fact]
    public async Task SendTest_RefusesMissingServerAndRecipients()
    {
        var noHost = Settings();
        noHost.SmtpHost = "";
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => EmailAlertService.SendTestAsync(noHost, ""));
        Assert.Equal("SMTP server and From address are required.", error.Message);

        var noRecipients = Settings();
        // Text made only of separators and whitespace counts as no recipients.
        noRecipients.Recipients = " ;\r\n";
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => EmailAlertService.SendTestAsync(noRecipients, ""));
        Assert.Equal("At least one alert recipient is required.", error.Message);
    }

    [Fact]
    public async Task SendTest_WithSslRefusesAServerThatOffersNoStartTls()
    {
        var settings = Settings();
        settings.UseSsl = true;

        // With UseSsl set, a server that offers no STARTTLS makes the send throw before any
        // message is delivered.
        await Assert.ThrowsAsync<NotSupportedException>(() => EmailAlertService.SendTestAsync(settings, ""));
        Assert.Equal(0, server.ReceivedEmailCount);
    }

    [Fact]
    public void Save_StoresANewPasswordEncryptedAndKeepsItWhenBlank()
    {
        EmailAlertService.Save(Settings(), "smtp secret");
        var stored = EmailAlertService.Load();
        Assert.NotEqual("", stored.EncryptedPassword);
        Assert.DoesNotContain("smtp secret", File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraLin", "email-alerts.json")));

        // Saving the loaded settings with a blank password keeps the stored encrypted password.
        EmailAlertService.Save(stored, "");
        Assert.Equal("smtp secret", CredentialProtector.Unprotect(EmailAlertService.Load().EncryptedPassword));
    }
}
