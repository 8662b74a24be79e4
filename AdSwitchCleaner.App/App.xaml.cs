/*
 * Boots the WPF application. It attaches unhandled-exception handlers, creates and shows the main
 * window, and appends timestamped lines to a log file in the temp folder at each step. If building
 * or showing the window throws, the error is logged and shown in a message box, and the app shuts
 * down with exit code 1. Dispatcher exceptions are logged, shown together with the log path, and
 * marked handled so the app keeps running.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace AdSwitchCleaner.App;

public partial class App : Application
{
    /// <summary>Log written to %TEMP% – visible regardless of elevation and working dir.</summary>
    private static readonly string StartupLogPath =
        Path.Combine(Path.GetTempPath(), "adswitch_startup.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        Log("OnStartup entered.");

        // Attached before the window exists so that errors raised later on the UI thread or on
        // other threads still reach the log.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        base.OnStartup(e);

        try
        {
            Log("Creating MainWindow...");
            var win = new MainWindow();
            MainWindow = win;
            Log("Calling win.Show()...");
            win.Show();
            // The window is forced to Normal and activated after Show so it opens restored and in
            // front.
            win.WindowState = WindowState.Normal;
            win.Activate();
            Log($"win.Show() completed. IsVisible={win.IsVisible}");
        }
        catch (Exception ex)
        {
            Log($"MainWindow creation/show FAILED: {ex}");
            MessageBox.Show($"窗口初始化失败：\n{ex}", "净窗管家启动错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log($"DispatcherUnhandledException: {e.Exception}");
        MessageBox.Show(
            "程序运行异常：\n" + e.Exception.Message +
            "\n\n详细日志：" + StartupLogPath,
            "净窗管家错误",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled stops WPF from ending the process once the dialog closes.
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Log($"DomainUnhandledException: {e.ExceptionObject}");
    }

    public static void Log(string message)
    {
        try
        {
            File.AppendAllText(StartupLogPath,
                $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { /* never throw from logger */ }
    }
}
