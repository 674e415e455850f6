/*
 * Reads CPU, memory, C: disk use, uptime and an optional service state from a Windows host through
 * PowerShell remoting, and returns them as a WindowsMonitorResult. GetMetricsAsync checks its
 * inputs and probes TCP port 5985. It then runs a fixed, Base64-encoded script in a child
 * powershell.exe, passing host, credentials and service through environment variables. The remote
 * block returns one pipe-delimited line, which is found in stdout and parsed. A nonzero exit
 * instead sends stderr through DecodePowerShellError and ClassifyFailure, which map the error text
 * to short status labels. Every failure path in GetMetricsAsync returns through Failure.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using WelraLin.Models;

namespace WelraLin.Services;

public sealed class WindowsMonitor
{
    /// <summary>
    /// The steps run in a fixed order: argument checks, the 5-second port probe, then the script
    /// under a 30-second limit. An unreachable host therefore fails quickly without starting
    /// PowerShell.
    /// </summary>
    public async Task<WindowsMonitorResult> GetMetricsAsync(string host, string user, string password, string service = "")
    {
        if (string.IsNullOrWhiteSpace(host))
            return Failure("Error", "Windows host is empty.");

        // An empty user is labelled "Auth Failed" rather than "Error".
        if (string.IsNullOrWhiteSpace(user))
            return Failure("Auth Failed", "Windows username is empty.");

        var tcpFailure = await CheckWinRmPortAsync(host.Trim());
        if (tcpFailure != null)
            return tcpFailure;

        // All inputs come from environment variables, so the script text never changes. CPU is the
        // processor average rounded to one decimal. Memory and disk are percentages in use, e.g. 4
        // GB free of 16 GB gives 75. Any error writes its message, error id, category and inner
        // message to stderr and exits with 1.
        const string script = """
$ErrorActionPreference = 'Stop'
try {
    $secure = ConvertTo-SecureString $env:UP247_PW -AsPlainText -Force
    $cred = New-Object System.Management.Automation.PSCredential($env:UP247_USER, $secure)
    $serviceName = $env:UP247_SERVICE

    $r = Invoke-Command -ComputerName $env:UP247_HOST -Credential $cred -ErrorAction Stop -ScriptBlock {
        param($requestedService)

        $cpuValues = @(Get-CimInstance Win32_Processor -ErrorAction Stop | ForEach-Object { $_.LoadPercentage })
        $cpu = if ($cpuValues.Count -gt 0) {
            [math]::Round(($cpuValues | Measure-Object -Average).Average, 1)
        } else { 0 }

        $os = Get-CimInstance Win32_OperatingSystem -ErrorAction Stop
        $mem = if ($os.TotalVisibleMemorySize -gt 0) {
            [math]::Round((1 - ([double]$os.FreePhysicalMemory / [double]$os.TotalVisibleMemorySize)) * 100, 1)
        } else { 0 }

        $diskInfo = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='C:'" -ErrorAction Stop
        $disk = if ($null -ne $diskInfo -and [double]$diskInfo.Size -gt 0) {
            [math]::Round((1 - ([double]$diskInfo.FreeSpace / [double]$diskInfo.Size)) * 100, 1)
        } else { 0 }

        $up = (Get-Date) - $os.LastBootUpTime
        $uptime = "up {0} days, {1} hours, {2} minutes" -f $up.Days, $up.Hours, $up.Minutes

        $serviceStatus = '--'
        if (-not [string]::IsNullOrWhiteSpace($requestedService)) {
            $svc = Get-Service -Name $requestedService -ErrorAction SilentlyContinue
            if ($null -eq $svc) { $serviceStatus = 'Not Found' }
            elseif ($svc.Status -eq 'Running') { $serviceStatus = 'Active' }
            else { $serviceStatus = 'DOWN' }
        }

        # Return one predictable string instead of a remoting-serialised object.
        "UP247_RESULT|$cpu|$mem|$disk|$uptime|$serviceStatus"
    } -ArgumentList $serviceName

    $r | ForEach-Object { Write-Output $_ }
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    [Console]::Error.WriteLine("UP247_ERROR_ID|" + $_.FullyQualifiedErrorId)
    [Console]::Error.WriteLine("UP247_ERROR_CATEGORY|" + $_.CategoryInfo.Category)
    if ($_.Exception -and $_.Exception.InnerException) {
        [Console]::Error.WriteLine("UP247_INNER_ERROR|" + $_.Exception.InnerException.Message)
    }
    exit 1
}
""";

        try
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the multi-line script needs no command-line quoting.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
            };
            // Host and user are trimmed, but the password is passed exactly as given; a null
            // password or service becomes empty text.
            psi.Environment["UP247_HOST"] = host.Trim();
            psi.Environment["UP247_USER"] = user.Trim();
            psi.Environment["UP247_PW"] = password ?? "";
            psi.Environment["UP247_SERVICE"] = service ?? "";

            using var process = Process.Start(psi);
            if (process == null)
                return Failure("Error", "Could not start Windows PowerShell.");

            // Both streams are read before the wait begins, so a child that fills one pipe cannot
            // stall waiting for this side to drain it.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            // This limit covers the whole PowerShell run and is separate from the 5-second port
            // probe.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree; if the kill throws, for example because
                // the process has already exited, the exception is ignored and the timeout result
                // is still returned.
                try { process.Kill(true); } catch { }
                AppLogger.Error(new Exception($"Windows monitor timeout for {host}."));
                return Failure("Timeout", $"WinRM connection to {host} timed out.");
            }

            var output = (await outputTask).Trim();
            var error = (await errorTask).Trim();

            // A nonzero code comes from the script's exit 1 or from PowerShell failing to run it.
            // Stdout is appended so its text can also be used for classification.
            if (process.ExitCode != 0)
            {
                AppLogger.Error(new Exception($"Windows monitor {host}: {error}"));
                return ClassifyFailure(host, error + "\n" + output);
            }

            // Only the first line that starts with the marker is used; any other stdout lines are
            // ignored.
            var payload = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .FirstOrDefault(x => x.StartsWith("UP247_RESULT|", StringComparison.Ordinal));

            if (string.IsNullOrWhiteSpace(payload))
            {
                var detail = string.IsNullOrWhiteSpace(output)
                    ? $"Windows PowerShell returned no monitoring data. ExitCode={process.ExitCode}; stderr={error}"
                    : "Unexpected Windows monitoring response: " + output;
                AppLogger.Error(new Exception($"Windows monitor {host}: {detail}"));
                return Failure("Error", detail);
            }

            // A well-formed line splits into marker, cpu, mem, disk, uptime and service, e.g.
            // "UP247_RESULT|12.5|63.2|40|up 3 days, 2 hours, 5 minutes|Active"; any parts after
            // the sixth are ignored.
            var parts = payload.Split('|');
            if (parts.Length < 6
                || !TryNumber(parts[1], out var cpu)
                || !TryNumber(parts[2], out var mem)
                || !TryNumber(parts[3], out var disk))
            {
                var detail = "Could not parse Windows metrics: " + payload;
                AppLogger.Error(new Exception($"Windows monitor {host}: {detail}"));
                return Failure("Error", detail);
            }

            // CheckedAt is the local time of parsing, not the remote host's clock.
            var metrics = new LinuxMetrics
            {
                CpuPercent = cpu,
                MemoryPercent = mem,
                DiskPercent = disk,
                Uptime = parts[4],
                CheckedAt = DateTime.Now
            };

            return new WindowsMonitorResult
            {
                Success = true,
                Status = "Healthy",
                Message = "Windows monitoring connection successful.",
                Metrics = metrics,
                ServiceStatus = parts[5]
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            return Failure("Error", ex.Message);
        }
    }

    public async Task<(bool Ok, string Message)> TestConnectionAsync(string host, string user, string password)
    {
        var result = await GetMetricsAsync(host, user, password);
        // A failure message joins the status and the detail, e.g. "Timeout: WinRM connection to
        // HOST timed out."
        return (result.Success, result.Success ? "Windows connection successful." : $"{result.Status}: {result.Message}");
    }

    /// <summary>
    /// Invariant culture is tried first, so "12.5" parses in any locale. "12,5" fails there,
    /// because Float allows no group separators, and then parses only if the local culture uses a
    /// comma as its decimal mark.
    /// </summary>
    private static bool TryNumber(string value, out double number)
    {
        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)
            || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number);
    }

    /// <summary>
    /// Returns null when the port accepts a connection and a failure result otherwise; every
    /// exception is caught and turned into a result.
    /// </summary>
    private static async Task<WindowsMonitorResult?> CheckWinRmPortAsync(string host)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // When the 5-second token expires, the connect ends with OperationCanceledException,
            // which is handled apart from socket errors.
            await client.ConnectAsync(host, 5985, timeout.Token);
            return null;
        }
        catch (OperationCanceledException)
        {
            return Failure("Timeout", $"WinRM TCP port 5985 on {host} did not respond within 5 seconds.");
        }
        catch (SocketException ex)
        {
            // All socket errors share the "WinRM Unavailable" status; only the message reflects
            // the error code.
            return Failure(
                "WinRM Unavailable",
                ex.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.NoData => $"{host}: Host name could not be resolved.",
                    SocketError.ConnectionRefused => $"{host}: WinRM TCP port 5985 refused the connection.",
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable => $"{host}: Host or network is unreachable.",
                    SocketError.TimedOut => $"{host}: WinRM TCP port 5985 timed out.",
                    _ => $"{host}: Could not connect to WinRM TCP port 5985."
                });
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            return Failure("WinRM Unavailable", $"Could not check WinRM connectivity to {host}.");
        }
    }

    /// <summary>
    /// Stderr from this kind of run can arrive as CLIXML, a "#&lt; CLIXML" header followed by
    /// &lt;Objs&gt; XML. The text of every S element is joined with spaces, and the escaped
    /// line-break sequence becomes a space. If there is no &lt;Objs&gt;, the XML fails to parse, or
    /// no S values are found, the raw text is returned with the header removed.
    /// </summary>
    private static string DecodePowerShellError(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var clixmlStart = raw.IndexOf("<Objs", StringComparison.OrdinalIgnoreCase);
        if (clixmlStart >= 0)
        {
            try
            {
                // Parsing starts at <Objs, which drops the header before it; any non-XML text
                // after the element makes Parse throw, which leads to the regex fallback.
                var doc = XDocument.Parse(raw[clixmlStart..]);
                var values = doc.Descendants()
                    .Where(e => e.Name.LocalName == "S")
                    .Select(e => e.Value)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToArray();
                if (values.Length > 0)
                {
                    return string.Join(" ", values)
                        .Replace("_x000D__x000A_", " ")
                        .Trim();
                }
            }
            catch (XmlException)
            {
            }
        }

        // Multiline mode removes "#< CLIXML" and the whitespace after it at the start of any line.
        return Regex.Replace(raw, @"(?m)^#< CLIXML\s*", "").Trim();
    }

    /// <summary>
    /// The tests run in order and the first match wins: authentication, access denial, WinRM
    /// configuration, timeout, unavailable service, unreachable host, then the first non-empty
    /// decoded line. Order matters when one message holds several phrases; text with both "winrm
    /// cannot complete the operation" and "access is denied" is labelled Access Denied.
    /// </summary>
    private static WindowsMonitorResult ClassifyFailure(string host, string error)
    {
        var message = DecodePowerShellError(error);
        // The message is lower-cased once, so every phrase below is written in lower case and
        // matched ordinally.
        var lower = message.ToLowerInvariant();

        if (ContainsAny(lower, "0x8007052e", "0x52e", "1326", "0xc000006d", "0xc000006a", "0xc0000064", "0x8009030c",
                "sec_e_logon_denied", "the user name or password is incorrect", "user name or password is incorrect", "username or password is incorrect",
                "unknown user name or bad password", "unknown username or bad password", "logon failure", "logonfailure",
                "invalid credentials", "invalidcredential", "bad credentials", "authentication failed", "authenticationfailed",
                "wrong password", "incorrect password", "the credentials supplied", "user credentials were rejected"))
        {
            return Failure("Auth Failed", "Windows authentication failed. Check the username and password (including COMPUTERNAME\\username for local accounts).");
        }

        // "0x5" must stand alone, so longer hex codes that begin with it do not match.
        if (ContainsAny(lower, "access is denied", "accessdenied", "access denied", "permissiondenied", "unauthorizedaccess", "0x80070005",
                            "not authorized", "insufficient privileges", "insufficient permissions") || Regex.IsMatch(lower, @"\b0x5\b"))
        {
            return Failure("Access Denied", "The account was denied access. Check its WinRM permissions and access to system information; administrator rights may be required.");
        }

        if (lower.Contains("trustedhosts") || lower.Contains("servernottrusted") || lower.Contains("cannot be used for authentication"))
        {
            return Failure("WinRM Config", "WinRM authentication configuration issue. Check TrustedHosts or use a domain hostname with Kerberos.");
        }

        if (lower.Contains("timed out") || lower.Contains("timeout") || lower.Contains("winrmoperationtimeout"))
        {
            return Failure("Timeout", $"WinRM operation on {host} timed out.");
        }

        if (lower.Contains("winrm cannot complete the operation") || lower.Contains("cannot connect to the destination")
            || lower.Contains("the client cannot connect") || lower.Contains("connection refused"))
        {
            return Failure("WinRM Unavailable", $"WinRM service on {host} is unavailable or refusing the request.");
        }

        if (lower.Contains("no such host") || lower.Contains("name resolution") || lower.Contains("network path was not found")
            || lower.Contains("destinationhostunreachable"))
        {
            return Failure("Offline", $"{host} could not be reached.");
        }

        // Empty decoded text falls back to "Windows monitoring failed.".
        return Failure("Error", FirstUsefulLine(message, "Windows monitoring failed."));
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so callers must pass text that is already
    /// lower-cased.
    /// </summary>
    private static bool ContainsAny(string text, params string[] phrases) => phrases.Any(phrase => text.Contains(phrase, StringComparison.Ordinal));

    /// <summary>
    /// Every failure has Success false, null Metrics and ServiceStatus "--".
    /// </summary>
    private static WindowsMonitorResult Failure(string status, string message)
        => new() { Success = false, Status = status, Message = message, Metrics = null, ServiceStatus = "--" };

    /// <summary>
    /// Blank lines are skipped, and the fallback is returned when no line holds any text.
    /// </summary>
    private static string FirstUsefulLine(string text, string fallback)
    {
        var line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        return !string.IsNullOrWhiteSpace(line) ? line : fallback;
    }
}
