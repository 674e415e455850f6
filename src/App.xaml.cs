/*
 * Startup logic that enforces one running instance per Windows user through a named mutex and lets
 * a second launch bring the first forward through a named pipe. The first instance keeps the
 * mutex, listens on the pipe, loads licensing, registers the global exception handlers and shows
 * MainWindow. A later launch drops its mutex handle, sends "ACTIVATE" to the pipe and then shuts
 * itself down. On exit, the listener is cancelled and the mutex is released.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelraLin.Services;

namespace WelraLin;

public partial class App : Application
{
    private Mutex? instanceMutex;
    private CancellationTokenSource? activationCancellation;
    private const string InstancePrefix = "WelraLin.SingleInstance.";

    private static string InstanceName()
    {
        // Uses the user's SID, falling back to the user name. Backslashes are replaced because
        // kernel object names treat a backslash as a namespace separator.
        string user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        return InstancePrefix + user.Replace('\\', '_');
    }

    private static async Task SignalExistingInstanceAsync(string pipeName)
    {
        // Makes up to 15 attempts, each with a 200 ms connect timeout followed by a 150 ms pause,
        // so about 5 seconds at worst. A successful write or an access denial ends the loop early.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                await pipe.ConnectAsync(200);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                await writer.WriteLineAsync("ACTIVATE");
                break;
            }
            catch (IOException) { }
            catch (TimeoutException) { }
            catch (UnauthorizedAccessException) { break; }

            await Task.Delay(150);
        }
    }

    private async Task ListenForActivationAsync(string pipeName, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Only one server instance is allowed, and a new pipe is created on each loop so
                // that listening resumes after each client disconnects.
                using var server = new NamedPipeServerStream(
                    pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation);
                using var reader = new StreamReader(server);
                string? command = await reader.ReadLineAsync(cancellation);
                if (command == "ACTIVATE")
                {
                    // The window must be touched on the dispatcher thread, so the restore is
                    // marshalled there.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (MainWindow is MainWindow window)
                            window.RestoreFromSecondLaunch();
                    });
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation triggered from OnExit ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Other errors are logged and followed by a 300 ms pause before retrying, which
                // avoids a tight failure loop.
                AppLogger.Error(ex);
                try { await Task.Delay(300, cancellation); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        activationCancellation?.Cancel();
        activationCancellation?.Dispose();
        instanceMutex?.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Forces software rendering for the whole process.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        base.OnStartup(e);

        string instanceName = InstanceName();
        // createdNew is false when another process has already created a mutex with this per-user
        // name.
        instanceMutex = new Mutex(true, instanceName, out bool createdNew);
        if (!createdNew)
        {
            instanceMutex.Dispose();
            instanceMutex = null;

            // ContinueWith runs Shutdown whether or not the signal was delivered. It runs off the
            // UI thread, which is why Dispatcher.Invoke is needed.
            SignalExistingInstanceAsync(instanceName + ".Activate")
                .ContinueWith(_ => Dispatcher.Invoke(Shutdown));
            return;
        }

        activationCancellation = new CancellationTokenSource();
        // Not awaited; errors are handled inside the loop itself.
        _ = ListenForActivationAsync(instanceName + ".Activate", activationCancellation.Token);

        LicenseService.Load();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            AppLogger.Error(e.Exception);
            MessageBox.Show("WelraLin encountered an unexpected error.\n\n" + e.Exception.Message,
                "WelraLin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
        // Marking the exception handled keeps the application running after the error dialog
        // closes.
        e.Handled = true;
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            if (e.ExceptionObject is Exception ex)
                AppLogger.Error(ex);
        }
        catch { }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try { AppLogger.Error(e.Exception); }
        catch { }
        // SetObserved marks the exception as observed once it has been logged.
        e.SetObserved();
    }
}
