using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace SysSignInspectorPro;

/// <summary>
/// Single-instance application: a second launch asks the running one to show its window, then
/// exits.
/// </summary>
public partial class App : Application
{
    private const string MutexName = @"Local\SysSignInspectorPro.SingleInstance";
    private const string PipeName = "SysSignInspectorPro.Show";

    private Mutex? _instanceMutex;

    /// <summary>Raised on the UI thread when another launch asked this instance to show itself.</summary>
    public static event Action? ShowRequested;

    /// <summary>Set before closing the main window when the user really exits (not close-to-tray).</summary>
    public static bool ExitRequested { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        bool createdNew;
        try { _instanceMutex = new Mutex(true, MutexName, out createdNew); }
        catch (UnauthorizedAccessException) { createdNew = false; /* an elevated instance holds it */ }
        if (!createdNew)
        {
            _instanceMutex?.Dispose();
            _instanceMutex = null;
            SignalFirstInstance();
            Shutdown();
            return;
        }

        _ = Task.Run(ListenForShowRequests);
        base.OnStartup(e);
        new Views.MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstanceLock();
        base.OnExit(e);
    }

    /// <summary>
    /// Lets an elevated copy of this program start while this one is still shutting down.
    /// </summary>
    public void ReleaseSingleInstanceLock()
    {
        if (_instanceMutex == null) return;
        try { _instanceMutex.ReleaseMutex(); }
        catch (ApplicationException) { /* not owned by this thread */ }
        _instanceMutex.Dispose();
        _instanceMutex = null;
    }

    /// <summary>Takes the lock back when the elevated copy was not started after all.</summary>
    public void RetakeSingleInstanceLock() => _instanceMutex ??= new Mutex(true, MutexName, out _);

    private static void SignalFirstInstance()
    {
        try
        {
            // The connection is the signal: read access is all an elevated instance's pipe grants.
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.In);
            client.Connect(2000);
        }
        catch
        {
            /* the first instance is not listening; nothing else to do */
        }
    }

    private void ListenForShowRequests()
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1);
                server.WaitForConnection();
                Dispatcher.BeginInvoke(() => ShowRequested?.Invoke());
            }
            catch (IOException)
            {
                /* a broken connection: wait for the next one */
            }
            catch
            {
                return;
            }
        }
    }
}
