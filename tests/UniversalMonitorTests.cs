/*
 * Tests UniversalMonitor's website and TCP checks against loopback listeners started by the tests
 * themselves. Serve runs a minimal HTTP responder in a background task that answers every
 * connection with a fixed status and a two-byte body. When given a certificate it wraps the
 * connection in TLS first. Url builds the address from the listener's OS-chosen port, and each
 * test stops its listener once the check returns.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class UniversalMonitorTests
{
    private readonly UniversalMonitor monitor = new();

    /// <summary>
    /// Serves one fixed answer on 127.0.0.1, over TLS with the given certificate when there is one,
    /// until the listener is stopped.
    /// </summary>
    private static TcpListener Serve(int status, X509Certificate2? certificate = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The task is not awaited and its loop has no exit of its own; it keeps accepting until
        // Stop makes the pending accept fail.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                // IOException covers a client that drops the connection, and
                // AuthenticationException a client that rejects the certificate during the
                // handshake; catching both keeps the loop serving.
                try
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(certificate);
                        stream = ssl;
                    }
                    var reader = new StreamReader(stream);
                    // Reads request lines until the blank line ending the headers, or end of
                    // stream, and ignores any body.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    // Content-Length 2 matches the body "ok", and Connection: close tells the
                    // client the connection ends after this answer.
                    var answer = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Test\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await stream.WriteAsync(answer);
                    await stream.FlushAsync();
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        });
        return listener;
    }

    /// <summary>
    /// The port comes from the running listener because Serve bound port 0.
    /// </summary>
    private static string Url(TcpListener listener, string scheme = "http") => $"{scheme}://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

    [Fact]
    public async Task AWebsiteThatAnswers200_IsHealthy()
    {
        var listener = Serve(200);
        var result = await monitor.CheckWebsiteMonitorAsync(Url(listener));
        listener.Stop();

        // A plain http URL reports its SSL status as "Not HTTPS".
        Assert.Equal(("Healthy", true, "200", "Not HTTPS"), (result.Status, result.Success, result.HttpStatus, result.SslStatus));
        Assert.True(result.ResponseMs > 0);
    }

    [Fact]
    public async Task AServerErrorIsDownAndNoAnswerIsOffline()
    {
        var listener = Serve(500);
        var down = await monitor.CheckWebsiteMonitorAsync(Url(listener));
        listener.Stop();
        Assert.Equal(("Down", false, "500"), (down.Status, down.Success, down.HttpStatus));

        // With no listener there is no HTTP answer, so the status code is reported as "--".
        var offline = await monitor.CheckWebsiteMonitorAsync($"http://127.0.0.1:{LinuxSshMonitorTests.ClosedPort()}/");
        Assert.Equal(("Offline", "--"), (offline.Status, offline.HttpStatus));
    }

    [Fact]
    public async Task AnUntrustedCertificate_FailsTheCheck()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity runs from yesterday to 60 days ahead, so only the lack of trust in a
        // self-signed certificate can make it fail.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(60));
        var listener = Serve(200, certificate);
        var result = await monitor.CheckWebsiteMonitorAsync(Url(listener, "https"));
        listener.Stop();

        // A rejected certificate is reported as "Error" with SSL "Invalid", not as "Down".
        Assert.Equal(("Error", "Invalid", false), (result.Status, result.SslStatus, result.Success));
    }

    [Fact]
    public async Task CheckTcpPort_IsTrueOnlyForAListeningPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A started listener accepts the connection, so the check is true.
        Assert.True(await monitor.CheckTcpPortAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        listener.Stop();
        Assert.False(await monitor.CheckTcpPortAsync("127.0.0.1", LinuxSshMonitorTests.ClosedPort()));
    }
}
