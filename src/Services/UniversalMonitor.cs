/*
 * Checks hosts without logging in. A TCP connect with a five-second limit reports reachability as
 * a bool, and an HTTP GET with a fifteen-second limit sorts a site by status code, certificate
 * expiry and failure kind. The website check reads the certificate through the handler's
 * validation callback, which writes two locals that the request code and the catch filters read
 * afterwards.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using WelraLin.Models;

namespace WelraLin.Services;

/// <summary>
/// Checks that need no login: a TCP port opening, and a website's answer and certificate.
/// </summary>
public sealed class UniversalMonitor
{
    public async Task<bool> CheckTcpPortAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Any failure, including the five-second cancellation, an unknown host or a refused
            // port, ends in the catch below and gives false.
            await client.ConnectAsync(host, port, timeout.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The status words are the ones MainWindow's cards sort and colour: Healthy, Warning (a
    /// certificate that runs out within 14 days), Down (4xx and 5xx), Offline (no answer) and
    /// Error.
    /// </summary>
    public async Task<WebsiteCheckResult> CheckWebsiteMonitorAsync(string url)
    {
        // The last certificate the handler saw is the one of the page the redirects end on.
        DateTime? notAfter = null;
        var invalid = false;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            {
                notAfter = certificate?.NotAfter;
                // Returning false makes GetAsync throw HttpRequestException; invalid stays true,
                // so the first catch filter picks that failure up.
                invalid = errors != SslPolicyErrors.None;
                return !invalid;
            }
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await client.GetAsync(url);
            // Kept at 1 ms or more, because ReportsWindow shows "--" for an average of 0 or less.
            var responseMs = Math.Max(1, watch.ElapsedMilliseconds);
            var code = (int)response.StatusCode;
            var https = response.RequestMessage?.RequestUri?.Scheme == Uri.UriSchemeHttps;
            // Days are rounded down, so 14.7 days left gives 14 and -0.3 gives -1 ("Expired").
            // With no certificate seen the value is 0.
            var days = notAfter is { } end ? (int)Math.Floor((end - DateTime.Now).TotalDays) : 0;
            var ssl = !https ? "Not HTTPS" : days < 0 ? "Expired" : $"{days} days";
            if (code >= 400)
                return new WebsiteCheckResult { Status = "Down", HttpStatus = code.ToString(), SslStatus = ssl, ResponseMs = responseMs, Message = $"The site answered HTTP {code}." };
            // Uses <= 14, so a certificate with exactly 14 days left is already a Warning.
            var expiring = https && days <= 14;
            return new WebsiteCheckResult
            {
                Success = true,
                Status = expiring ? "Warning" : "Healthy",
                HttpStatus = code.ToString(),
                SslStatus = ssl,
                ResponseMs = responseMs,
                Message = expiring ? $"The certificate runs out in {days} days." : $"HTTP {code} in {responseMs} ms."
            };
        }
        catch (HttpRequestException ex) when (invalid)
        {
            // This filter is tried first, so a rejected certificate is reported as Error/Invalid
            // rather than Offline.
            return new WebsiteCheckResult { Status = "Error", SslStatus = "Invalid", Message = "The certificate failed validation: " + ex.Message };
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
        {
            return new WebsiteCheckResult { Status = "Offline", Message = ex.Message };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 15-second Timeout as a TaskCanceledException.
            return new WebsiteCheckResult { Status = "Offline", Message = "The site did not answer within 15 seconds." };
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex);
            return new WebsiteCheckResult { Status = "Error", Message = ex.Message };
        }
    }
}
