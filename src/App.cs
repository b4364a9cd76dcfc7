/*
 * Enforces a single running instance through a named system mutex and installs last-resort
 * exception handlers. The constructor subscribes the three handlers before anything else runs.
 * OnStartup then tries to take the mutex; a second launch instead looks up the first instance's
 * window by its exact title, restores and focuses it, and shuts down. Dispatcher exceptions are
 * shown and marked handled so the app keeps running, domain-level ones are only shown, and
 * unobserved task exceptions are silently marked observed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ElriTec;

public partial class App : Application
{
    /// <summary>
    /// The Global\ prefix makes the mutex visible across all sessions on the machine, so a second
    /// launch from another session is also refused.
    /// </summary>
    private const string MutexName = @"Global\ElriTec_SingleInstance_Mutex";
    /// <summary>
    /// Must equal the running instance's window caption exactly, since FindWindow compares the
    /// whole title; if they differ, the second instance exits without activating anything.
    /// </summary>
    private const string MainWindowTitle = "记账侠极速版";

    /// <summary>
    /// Held in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _mutex;

    [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private const int SW_RESTORE = 9;

    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // createdNew is false when a mutex with this name already exists, and in that case this
        // process is not granted ownership even though initiallyOwned is true.
        _mutex = new Mutex(true, MutexName, out var createdNew);

        if (!createdNew)
        {
            ActivateExistingInstance();
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    private static void ActivateExistingInstance()
    {
        var hWnd = FindWindow(null, MainWindowTitle);

        if (hWnd == IntPtr.Zero)
            return;

        // SW_RESTORE brings back a minimized window; a window that is not minimized keeps its size
        // and is only brought to the front.
        if (IsIconic(hWnd))
            ShowWindowAsync(hWnd, SW_RESTORE);

        SetForegroundWindow(hWnd);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "程序出现未处理异常：\n" + e.Exception.Message,
            "错误",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        e.Handled = true;
    }

    private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "程序发生严重错误：\n" + e.ExceptionObject?.ToString(),
            "错误",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
    }
}
