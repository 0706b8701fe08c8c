/*
 * Starts the application as a single instance and sets up logging and failure handlers. It then
 * shows the startup window, and only after that succeeds does it create the main window. Main
 * holds a named mutex for the process lifetime, creates the log before anything else, and attaches
 * handlers that log UI, process and task exceptions. UserDataRoot, Session and AutoReports stay
 * empty or null until OpenSession accepts a ready session. Guard wraps button clicks so that
 * expected failures become a logged warning and a message instead of a crash.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace FlightDeck;

public class App : Application
{
    public static Diagnostics Log { get; private set; } = null!;
    public static PlatformSession? Session { get; private set; }
    public static string UserDataRoot { get; private set; } = "";
    public static AutoReportQueue? AutoReports { get; private set; }
    public static bool WebAccessAvailable => true;
    private static AppIntegrityMonitor? integrityMonitor;
    private static Mutex mutex = null!;
    /// <summary>
    /// Set by the UI exception handler. After that, the Exit handler leaves the log undisposed.
    /// </summary>
    private bool fatal;

    internal static void OpenSession(PlatformSession session)
    {
        // Rejects a session that is not ready, has no user, or whose user id fails
        // CredentialVault.ValidId. The id becomes a folder name on the next line.
        if (!session.Ready || session.User is null || !CredentialVault.ValidId(session.User.Id)) throw new InvalidOperationException("本次运行许可尚未核验。");
        Session = session;
        UserDataRoot = Path.Combine(Log.Root, "Users", session.User.Id);
        Directory.CreateDirectory(UserDataRoot);
        AutoReports = new AutoReportQueue(session, Log, UserDataRoot);
        InstallLocations.SeedBundledFlight(HostUpdateService.TrustedHostManifest);
        var trusted = HostUpdateService.TrustedHostManifest;
        // The integrity monitor runs only when a trusted host manifest is available, and its
        // messages are logged as errors.
        if (trusted is not null)
        {
            integrityMonitor = new AppIntegrityMonitor(AppContext.BaseDirectory, trusted, message => Log.Write("ERROR", "Integrity", message));
            integrityMonitor.Start();
        }
    }

    /// <summary>
    /// The click guard of both windows: the button stays disabled while its action runs, the click
    /// goes into the action trail, and the failures that network, file, platform and process calls
    /// give are logged and shown instead of reaching the fatal handler.
    /// </summary>
    internal static void Guard(ButtonBase button, Func<Task> action)
    {
        button.Click += async (_, _) =>
        {
            // Disabling first stops a second click from starting the action again while it is
            // still awaiting.
            button.IsEnabled = false;
            // Uses the button's text content as the name in the action trail; buttons without text
            // fall back to their automation name.
            var name = button.Content as string ?? System.Windows.Automation.AutomationProperties.GetName(button);
            Log.Action(name);
            try { await action(); }
            catch (Exception ex) when (ex is PlatformException or InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException
                or HttpRequestException or CryptographicException or OperationCanceledException or JsonException or KeyNotFoundException or Win32Exception)
            {
                Log.Write("WARN", "UI", "Action failed: " + name, ex);
                MessageBox.Show(ex.Message, QuavanoBrand.WindowTitle);
            }
            finally { button.IsEnabled = true; }
        };
    }

    [STAThread]
    public static void Main()
    {
        // The Local\ prefix limits the mutex to the current Windows logon session. A second launch
        // there finds it owned, shows a notice and returns before the try, so the releasing
        // finally runs only for the owner.
        mutex = new Mutex(true, @"Local\FlightDeck-0.1", out var owns);
        if (!owns) { MessageBox.Show("云航·电子飞行包 已在运行，请检查任务栏或通知区域。", "QUAVANO EFB"); return; }
        try
        {
            Log = new Diagnostics(InstallLocations.DataFor(AppContext.BaseDirectory), 5242880);
            // Explicit shutdown keeps the app alive while the startup dialog closes and no main
            // window exists yet. Startup switches to closing with the main window once that window
            // is shown.
            var app = new App {
                ShutdownMode = ShutdownMode.OnExplicitShutdown
            };
            app.DispatcherUnhandledException += (_, e) =>
            {
                Log.Write("FATAL", "UI", "Unhandled UI exception", e.Exception);
                app.fatal = true;
                MessageBox.Show("程序发生异常，已尝试记录错误日志。为避免状态损坏，程序将关闭。重新打开后可在设置 → 诊断与反馈中导出报告。\n\n" + e.Exception.Message, "云航·电子飞行包 · 异常报告");
                // Marking the exception handled lets the app end itself in order:
                // PermitApplicationShutdown on the main window, then Shutdown with exit code 1.
                e.Handled = true;
                (app.MainWindow as MainWindow)?.PermitApplicationShutdown();
                app.Shutdown(1);
            };
            // Process-level exceptions are only logged here; they are not handled.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("FATAL", "Process", "Unhandled process exception", e.ExceptionObject as Exception);
            // SetObserved after logging keeps unobserved task faults from escalating.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("ERROR", "Task", "Unobserved task exception", e.Exception); e.SetObserved(); };
            // On Windows logoff or shutdown, the main window is likewise given
            // PermitApplicationShutdown.
            app.SessionEnding += (_, _) => (app.MainWindow as MainWindow)?.PermitApplicationShutdown();
            // Order of disposal on exit: integrity monitor, report queue, session, then the log,
            // unless a fatal UI error occurred.
            app.Exit += (_, _) => { integrityMonitor?.Dispose(); AutoReports?.Dispose(); Session?.Dispose();
                if (!app.fatal) Log.Dispose(); };
            app.Startup += (_, _) =>
            {
                var launch = new StartupWindow(new PlatformSession(Log.Root));
                // Any dialog result other than true ends the app without ever creating a main
                // window.
                if (launch.ShowDialog() != true) { app.Shutdown(); return; }
                var main = new MainWindow();
                app.MainWindow = main;
                main.Show();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            };
            app.Run();
        }
        catch (Exception ex)
        {
            // Log is null when the Diagnostics constructor itself failed, hence the conditional
            // call. The emergency file in the temp folder records the failure either way, and a
            // failure to write it is ignored so the message box still appears.
            Log?.Write("FATAL", "Startup", "Startup failed", ex);
            try
            {
                var emergency = Path.Combine(Path.GetTempPath(), "FlightDeck-emergency.log");
                File.AppendAllText(emergency, DateTimeOffset.Now.ToString("O") + " Startup failure\n" + Diagnostics.SafeFailure(ex) + "\n");
            }
            catch { }
            MessageBox.Show("启动失败：" + ex.Message + "\n请检查日志目录或系统临时目录中的 FlightDeck-emergency.log。", "QUAVANO EFB");
        }
        finally { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
