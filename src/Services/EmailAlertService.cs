/*
 * Sends alert emails over SMTP with MailKit, using settings kept as indented JSON in the user's
 * local application data folder. SendAlertAsync reloads the settings on every call and returns
 * quietly when alerts are off or that kind of alert is unwanted. SendTestAsync sends with whatever
 * settings it is given and ignores their switches. Both go through SendAsync, which builds the
 * message, connects, authenticates if a username is set and sends.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System.IO;

namespace WelraLin.Services;

public sealed class EmailAlertSettings
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string Recipients { get; set; } = "";
    public bool UseSsl { get; set; } = true;
    public bool SendProblems { get; set; } = true;
    public bool SendRecoveries { get; set; } = true;
}

public static class EmailAlertService
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraLin");
    private static readonly string SettingsPath = Path.Combine(Folder, "email-alerts.json");

    /// <summary>
    /// A missing file gives defaults. A file that cannot be read or parsed is logged and also gives
    /// defaults, so callers never see an exception.
    /// </summary>
    public static EmailAlertSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new EmailAlertSettings();
            return System.Text.Json.JsonSerializer.Deserialize<EmailAlertSettings>(File.ReadAllText(SettingsPath)) ?? new EmailAlertSettings();
        }
        catch (Exception ex) { AppLogger.Error(ex); return new EmailAlertSettings(); }
    }

    public static void Save(EmailAlertSettings settings, string plainPassword)
    {
        Directory.CreateDirectory(Folder);
        // An empty password keeps the encrypted one already stored, so settings can be saved
        // without retyping it.
        if (!string.IsNullOrEmpty(plainPassword)) settings.EncryptedPassword = CredentialProtector.Protect(plainPassword);
        File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public static async Task SendAlertAsync(string subject, string body, bool recovery = false)
    {
        var settings = Load();
        // Example: with Enabled on and SendRecoveries off, a recovery alert returns here unsent,
        // while a problem alert still goes out.
        if (!settings.Enabled || recovery && !settings.SendRecoveries || !recovery && !settings.SendProblems) return;
        await SendAsync(settings, subject, body);
    }

    public static async Task SendTestAsync(EmailAlertSettings settings, string plainPassword)
    {
        // The new password is written onto the caller's settings object but is not saved to disk.
        if (!string.IsNullOrEmpty(plainPassword)) settings.EncryptedPassword = CredentialProtector.Protect(plainPassword);
        await SendAsync(settings, "WelraLin Test Email", "This is a test email from WelraLin.\r\n\r\nEmail alerts are configured correctly.");
    }

    private static async Task SendAsync(EmailAlertSettings s, string subject, string body)
    {
        if (string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.FromAddress)) throw new InvalidOperationException("SMTP server and From address are required.");
        // Recipients may be separated by commas, semicolons or line breaks; empty entries are
        // dropped, so a trailing separator adds no recipient.
        var recipients = s.Recipients.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (recipients.Length == 0) throw new InvalidOperationException("At least one alert recipient is required.");
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(s.FromAddress));
        // MailboxAddress.Parse throws on an address it cannot parse, so one bad entry stops the
        // whole send.
        foreach (var recipient in recipients) message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body + $"\r\n\r\nSent by WelraLin at {DateTime.Now:dd MMM yyyy HH:mm:ss}." };
        using var client = new SmtpClient();
        // UseSsl takes implicit TLS on 465 and requires STARTTLS on any other port, so a server
        // that does not offer it is refused; off sends unencrypted.
        var options = s.UseSsl ? (s.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls) : SecureSocketOptions.None;
        await client.ConnectAsync(s.SmtpHost, s.SmtpPort, options);
        if (!string.IsNullOrWhiteSpace(s.Username))
        {
            // A username with no stored password authenticates with an empty password.
            var password = string.IsNullOrWhiteSpace(s.EncryptedPassword) ? "" : CredentialProtector.Unprotect(s.EncryptedPassword);
            await client.AuthenticateAsync(s.Username, password);
        }
        await client.SendAsync(message);
        await client.DisconnectAsync(true);
    }
}
