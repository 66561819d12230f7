/*
 * The WPF application object. Its constructor installs global exception handlers and a tray icon.
 * OnStartup then either runs one diagnostic command-line mode and exits with its own code, or
 * takes the single-instance guard, starts the data runtime, ensures WebView2 is present, and shows
 * and bootstraps the main window. The window lives in a static field created on first use.
 * ShowLauncherWindow moves to the window's dispatcher before restoring it, and both the tray menu
 * and the single-instance activation path use it. OnExit removes the tray icon and releases the
 * guard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Resources;
using System.Windows.Threading;
using Project_Launcher.Services;
using Project_Launcher.Utils;

namespace Project_Launcher;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Shared with OnExit, which hides and disposes it.
    /// </summary>
    public static NotifyIcon nIcon = new NotifyIcon();
    /// <summary>
    /// Null until getMainWindow first runs. ShowLauncherWindow prefers this field over
    /// Current.MainWindow.
    /// </summary>
    public static MainWindow? mainWindow;
    /// <summary>
    /// The Win32 show command that restores a minimized window to its normal size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Runs before OnStartup, so failures anywhere during startup already reach the logging and
    /// reporting handlers.
    /// </summary>
    public App()
    {
        RegisterGlobalErrorHandlers();
        InitializeTrayIcon();
    }

    /// <summary>
    /// Creates the window on the first call and returns that same instance afterwards. Constructing
    /// a WPF window needs the UI thread.
    /// </summary>
    public static MainWindow getMainWindow()
    {
        if (mainWindow == null)
        {
            mainWindow = new MainWindow();
        }
        return mainWindow;
    }

    public static void ShowLauncherWindow()
    {
        // Current.MainWindow may be read only on the UI thread.
        var window = mainWindow ?? (Current?.Dispatcher.CheckAccess() == true ? Current.MainWindow : null);
        // Returns silently if no window exists yet, for example when activation arrives before
        // startup has created one.
        if (window == null)
        {
            return;
        }

        // A call from another thread is queued on the window's dispatcher and is not waited for.
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(new Action(() => BringWindowToFront(window)));
            return;
        }

        BringWindowToFront(window);
    }

    /// <summary>
    /// Restores a hidden or minimized window and brings it in front of other programs' windows.
    /// </summary>
    public static void BringWindowToFront(Window window)
    {
        // A hidden window is shown first and a minimized one restored, so that Activate has a
        // visible window to act on.
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // The handle stays zero until the window has a native source. In that case only the WPF
        // calls above apply.
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            // These Win32 calls push the window above other programs' windows, where Activate
            // alone may not be enough.
            ShowWindowAsync(handle, SW_RESTORE);
            SetForegroundWindow(handle);
        }
    }

    /// <summary>
    /// Exceptions thrown outside the try below, such as in the diagnostic branches, are not caught
    /// by this method. They surface through the dispatcher handler.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Makes the legacy code-page encodings available; .NET Core does not provide them by
        // default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        LauncherLog.Info($"Launcher process started. Version={GetType().Assembly.GetName().Version}.");

        // The diagnostic switches are checked in order and the first match wins. Each one exits
        // before the single-instance guard, so it works even while a launcher is open. Failure
        // codes are -3, -4 and -5, separate from -1 (fatal startup) and -2 (WebView2 unavailable).
        if (e.Args.Any(argument => string.Equals(argument, "--verify-webview2-bootstrapper", StringComparison.OrdinalIgnoreCase)))
        {
            bool ok = WebView2RuntimeBootstrapper.VerifyBundledInstaller(out var details);
            System.Windows.Forms.MessageBox.Show(
                details,
                "Диагностика WebView2",
                MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            Shutdown(ok ? 0 : -3);
            return;
        }

        if (e.Args.Any(argument => string.Equals(argument, "--repair-webview2", StringComparison.OrdinalIgnoreCase)))
        {
            bool repaired = await WebView2RuntimeBootstrapper.RepairAsync();
            Shutdown(repaired ? 0 : -4);
            return;
        }

        if (e.Args.Any(argument => string.Equals(argument, "--test-discord-report", StringComparison.OrdinalIgnoreCase)))
        {
            var report = await DiscordCrashReporter.ReportAsync(
                "Диагностическая проверка",
                new InvalidOperationException("Тестовый отчет: обработка исключений работает."),
                false,
                "Отправлено вручную параметром --test-discord-report.");
            System.Windows.Forms.MessageBox.Show(
                report.Details,
                "Диагностика Discord",
                MessageBoxButtons.OK,
                report.Sent ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            Shutdown(report.Sent ? 0 : -5);
            return;
        }

        // A second instance has already signalled the running one inside TryAcquire, so here it
        // just exits with code 0.
        if (!WpfSingleInstance.TryAcquire())
        {
            Shutdown();
            return;
        }

        try
        {
            LauncherDataRuntime.Start();
            if (!await WebView2RuntimeBootstrapper.EnsureAvailableAsync())
            {
                Shutdown(-2);
                return;
            }

            var window = getMainWindow();
            // Makes Current.MainWindow point to the same instance that the static field holds.
            MainWindow = window;
            // The window becomes visible before the longer BootstrapAsync await.
            BringWindowToFront(window);
            await window.BootstrapAsync();
            // Reached only after bootstrap has completed without throwing.
            Project_Launcher.MainWindow.CleanupSuccessfulLauncherUpdate();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Fatal startup failure.", ex);
            // The report is awaited before the dialog, so it is attempted even if the dialog call
            // fails.
            await DiscordCrashReporter.ReportAsync("Fatal startup failure", ex, true);
            try
            {
                System.Windows.Forms.MessageBox.Show(
                    "Лаунчер не удалось запустить. Подробности записаны в:" + Environment.NewLine + LauncherLog.StartupLogPath,
                    "MTA X Launcher",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                // Если WinForms недоступен, журнал уже сохранен, а процесс завершается безопасно.
            }

            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Hidden before it is disposed, so the icon does not linger in the notification area.
            nIcon.Visible = false;
            nIcon.Dispose();
        }
        catch
        {
            // Игнорируем ошибки при закрытии приложения.
        }

        // Releases the mutex and activation event so that a later launch can become the owner.
        WpfSingleInstance.Dispose();
        LauncherLog.Info($"Launcher process exited with code {e.ApplicationExitCode}.");
        base.OnExit(e);
    }

    private void InitializeTrayIcon()
    {
        try
        {
            var icoUri = new Uri("pack://application:,,,/Resources/logo_res.ico");
            var iconInfo = System.Windows.Application.GetResourceStream(icoUri);

            // Without a stream the icon gets no image, but it is still made visible and given its
            // menu.
            if (iconInfo != null && iconInfo.Stream != null)
            {
                nIcon.Icon = new Icon(iconInfo.Stream);
            }

            nIcon.Visible = true;
            // Left click opens the window. The context menu below appears on right click.
            nIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.nIcon_MouseClick);

            nIcon.ContextMenuStrip = new ContextMenuStrip();
            nIcon.ContextMenuStrip.Items.Add("Открыть", null, new EventHandler(Open_Click));
            nIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            nIcon.ContextMenuStrip.Items.Add("Выйти", null, new EventHandler(Exit_Click));
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Tray icon initialization failed.", ex);
        }
    }

    private void RegisterGlobalErrorHandlers()
    {
        // For UI-thread exceptions: the error is logged and queued for reporting, then shown as a
        // web toast once the web UI is ready, or as a dialog otherwise. Marking it handled keeps
        // the application running.
        DispatcherUnhandledException += (_, args) =>
        {
            LauncherLog.Error("Unhandled UI exception.", args.Exception);
            DiscordCrashReporter.Queue("Unhandled UI exception", args.Exception);

            try
            {
                if (mainWindow?.IsWebUiReady == true)
                {
                    mainWindow.ShowWebToast(
                        "Ошибка лаунчера",
                        "Произошла внутренняя ошибка. Подробности сохранены в журнале.",
                        "error");
                }
                else
                {
                    ShowFatalErrorDialog();
                }
            }
            catch
            {
                // Сохраняем UI живым даже если интерфейс оповещений недоступен.
            }

            args.Handled = true;
        };

        // Exceptions on other threads cannot be marked handled. ExceptionObject may not be an
        // Exception, in which case null is logged. The blocking report gives the send a chance to
        // finish before a terminating process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = args.ExceptionObject as Exception;
            LauncherLog.Error("Unhandled application exception.", exception);
            DiscordCrashReporter.ReportBlocking(
                "Unhandled application exception", exception, args.IsTerminating);
            if (args.IsTerminating)
            {
                try
                {
                    ShowFatalErrorDialog();
                }
                catch
                {
                    // Нельзя бросать исключение из глобального обработчика.
                }
            }
        };

        // Logs and queues the report, then marks the exception observed.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LauncherLog.Error("Unobserved background task exception.", args.Exception);
            DiscordCrashReporter.Queue("Unobserved background task exception", args.Exception);
            args.SetObserved();
        };
    }

    private static void ShowFatalErrorDialog()
    {
        System.Windows.Forms.MessageBox.Show(
            $"Произошла критическая ошибка лаунчера.{Environment.NewLine}" +
            $"Перезапустите лаунчер и проверьте подключение к интернету.{Environment.NewLine}{Environment.NewLine}" +
            $"Журнал: {LauncherLog.StartupLogPath}",
            "MTA X Launcher",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    private void nIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            ShowLauncherWindow();
        }
    }

    private void Open_Click(object? sender, EventArgs e)
    {
        ShowLauncherWindow();
    }

    private void Exit_Click(object? sender, EventArgs e)
    {
        // Shutdown leads to OnExit, which cleans up the tray icon and the single-instance guard.
        Shutdown();
    }
}
